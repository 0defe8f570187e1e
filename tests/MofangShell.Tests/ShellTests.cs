/*
 * These xUnit tests use real node processes and HTTP. They check that the page and health route
 * are served and that disposing stops them. They check that a second manager reuses an answering
 * server and can stop it. They check that a notification reaches a started listener.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MofangShell
{
    public sealed class ShellTests
    {
        [Fact]
        public async Task EnsureReadyServesThePageAndDisposeStopsTheServer()
        {
            using (var manager = new NodeServerManager())
            {
                await manager.EnsureReadyAsync();
                Assert.Contains("<title>数字魔方</title>", Get(NodeServerManager.AppUrl));
                Assert.Contains("ok", Get(NodeServerManager.AppUrl + "api/health"));
                // The explicit Dispose lets the next check run against a stopped server; the using
                // statement then disposes the same object again.
                manager.Dispose();
                Assert.Throws<WebException>(() => Get(NodeServerManager.AppUrl + "api/health"));
            }
        }

        [Fact]
        public async Task ServerThatAlreadyAnswersIsUsedAndStoppedWithTheSessionToken()
        {
            using (var first = new NodeServerManager())
            {
                await first.EnsureReadyAsync();
                // Comparing node process counts before and after shows that the second manager
                // started no new server.
                var nodes = NodeProcessCount();
                var second = new NodeServerManager();
                await second.EnsureReadyAsync();
                Assert.Equal(nodes, NodeProcessCount());
                second.Dispose();
                // The second manager did not launch the server, yet disposing it still stops the
                // server from answering.
                Assert.Throws<WebException>(() => Get(NodeServerManager.AppUrl + "api/health"));
            }
        }

        [Fact]
        public void NotifyExistingInstanceRunsTheActivateAction()
        {
            using (var activated = new ManualResetEventSlim())
            using (var instance = new SingleInstance(activated.Set))
            {
                instance.Start();
                SingleInstance.NotifyExistingInstance();
                // If the action never runs, Wait returns false after 5000 ms and fails the test
                // instead of hanging.
                Assert.True(activated.Wait(5000));
            }
        }

        private static int NodeProcessCount()
        {
            // Counts every process named node, including unrelated ones, so the comparison assumes
            // none start or stop during the test.
            return Process.GetProcesses().Count(p => Path.GetFileName(p.ProcessName) == "node");
        }

        private static string Get(string url)
        {
            // With no proxy, requests go straight to the local server, and UTF-8 decoding keeps
            // the non-ASCII title comparable. DownloadString throws WebException when nothing
            // answers.
            using (var client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(url);
            }
        }
    }
}
