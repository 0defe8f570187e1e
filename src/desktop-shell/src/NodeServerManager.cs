/*
 * Locates a program directory and a node.exe, then starts a hidden Node server on a fixed local
 * port and waits until its health endpoint answers. The constructor resolves RootDirectory by
 * walking up from the executable's directory, and NodePath from bundled folders or PATH.
 * EnsureReadyAsync reuses a server that already answers health checks; otherwise it launches
 * server\index.js and polls until the server is ready. Stop first asks the server to shut down
 * over HTTP, sending a token read from a temp-directory session file, then kills any process this
 * instance started. Dispose runs Stop once and makes later EnsureReadyAsync calls throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MofangShell
{
    internal sealed class NodeServerManager : IDisposable
    {
        /// <summary>
        /// Port and AppUrl must agree; the port also reaches the child through an environment
        /// variable and builds every health, shutdown and session-file path.
        /// </summary>
        public const int Port = 17888;
        public const string AppUrl = "http://127.0.0.1:17888/";
        /// <summary>
        /// Set only when this instance launched the process; it stays null when an already-running
        /// server was reused, so Stop then only sends the shutdown request.
        /// </summary>
        private Process _nodeProcess;
        private bool _disposed;

        public string RootDirectory { get; private set; }
        public string NodePath { get; private set; }

        public NodeServerManager()
        {
            // Throws if no directory within eight levels holds both required files, so a
            // constructed manager always has a root; NodePath may still be empty.
            RootDirectory = LocateRoot(AppDomain.CurrentDomain.BaseDirectory);
            NodePath = LocateNode(RootDirectory);
        }

        public async Task EnsureReadyAsync()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(NodeServerManager));
            var server = Path.Combine(RootDirectory, "server", "index.js");
            if (!File.Exists(server)) throw new FileNotFoundException("缺少 server\\index.js，请使用完整程序目录。", server);
            // These checks come before the health probe, so missing files fail even when some
            // other server already answers on the port.
            if (string.IsNullOrEmpty(NodePath) || !File.Exists(NodePath)) throw new FileNotFoundException("缺少 runtime\\node\\node.exe，请使用完整程序目录。");

            // A server already answering 200 on the health endpoint is reused, and no child is
            // started.
            if (await IsReadyAsync().ConfigureAwait(false)) return;

            var psi = new ProcessStartInfo();
            psi.FileName = NodePath;
            // The script path is quoted so that spaces in the directory survive argument parsing.
            psi.Arguments = Quote(server);
            psi.WorkingDirectory = RootDirectory;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.EnvironmentVariables["MOFANG_NO_OPEN"] = "1";
            psi.EnvironmentVariables["MOFANG_DESKTOP_SHELL"] = "1";
            // The port reaches the child only through this variable, so it must match the port
            // that is polled and shut down.
            psi.EnvironmentVariables["MOFANG_PORT"] = Port.ToString();

            try
            {
                _nodeProcess = Process.Start(psi);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法启动本地服务：" + ex.Message, ex);
            }

            if (_nodeProcess == null) throw new InvalidOperationException("无法启动本地服务：进程创建失败。");

            // Eighty rounds of 250 ms delay, plus each probe of up to 1.5 s, last at least 20
            // seconds, which matches the timeout message; a crashed child is caught on the next
            // round.
            for (var i = 0; i < 80; i++)
            {
                if (_nodeProcess.HasExited) throw new InvalidOperationException("本地服务进程意外退出，请检查 runtime\\node 与程序目录是否完整。");
                if (await IsReadyAsync().ConfigureAwait(false)) return;
                await Task.Delay(250).ConfigureAwait(false);
            }

            // Stop kills the unresponsive child and clears _nodeProcess, so a later call can retry
            // with a fresh process.
            Stop();
            throw new TimeoutException("本地服务未能在 20 秒内就绪，请关闭软件后重新打开。");
        }

        public void Stop()
        {
            // The HTTP shutdown is sent even when no process was started here, so a reused server
            // is asked to exit too.
            try { TryRequestShutdown(); } catch { }
            var p = _nodeProcess;
            // Cleared before the kill, so a repeated Stop or Dispose finds null and returns early.
            _nodeProcess = null;
            if (p == null) return;
            try
            {
                // Kill runs only if the shutdown request did not end the process; the wait is
                // capped at 4 seconds, and every failure is swallowed so Dispose does not throw.
                if (!p.HasExited) { p.Kill(); p.WaitForExit(4000); }
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before Stop, so a reentrant Dispose returns at once.
            _disposed = true;
            Stop();
        }

        private static void TryRequestShutdown()
        {
            try
            {
                var token = ReadSessionToken();
                var url = "http://127.0.0.1:" + Port + "/api/shutdown?force=1&immediate=1";
                // The token is added only when the session file yields one, and it is URL-escaped.
                if (!string.IsNullOrEmpty(token)) url += "&token=" + Uri.EscapeDataString(token);
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = 1500;
                request.ReadWriteTimeout = 1500;
                // With no proxy, the loopback request goes straight to the local server; the
                // response is discarded, since only completion matters.
                request.Proxy = null;
                request.KeepAlive = false;
                request.ContentLength = 0;
                using (request.GetResponse()) { }
            }
            catch { }
        }

        private static string ReadSessionToken()
        {
            try
            {
                // With the port 17888 the file is mofang_17888.session in the temp folder; a regex
                // takes the first "token" string value, and an empty result means no token is
                // sent.
                var path = Path.Combine(Path.GetTempPath(), "mofang_" + Port + ".session");
                if (!File.Exists(path)) return string.Empty;
                var text = File.ReadAllText(path, Encoding.UTF8);
                var match = Regex.Match(text, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                return match.Success ? match.Groups[1].Value : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static async Task<bool> IsReadyAsync()
        {
            return await RequestOkAsync("http://127.0.0.1:" + Port + "/api/health", "GET").ConfigureAwait(false);
        }

        /// <summary>
        /// The blocking request runs on a thread-pool thread; any error, timeout or non-200 status
        /// yields false, including 4xx and 5xx, which throw WebException.
        /// </summary>
        private static Task<bool> RequestOkAsync(string url, string method)
        {
            return Task.Run(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = method;
                    request.Timeout = 1500;
                    request.ReadWriteTimeout = 1500;
                    request.Proxy = null;
                    request.KeepAlive = false;
                    if (method == "POST") request.ContentLength = 0;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
                catch { return false; }
            });
        }

        private static string LocateRoot(string startDirectory)
        {
            var dir = new DirectoryInfo(Path.GetFullPath(startDirectory));
            // Checks the start directory and up to seven ancestors, stopping early at the
            // filesystem root, where Parent is null.
            for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "server", "index.js")) && File.Exists(Path.Combine(dir.FullName, "public", "index.html"))) return dir.FullName;
            }
            throw new DirectoryNotFoundException("找不到完整程序目录（缺少 server 或 public）。");
        }

        private static string LocateNode(string root)
        {
            // The bundled runtime comes first, then .tools folders one and two levels above the
            // root; the first file that exists wins.
            var candidates = new[]
            {
                Path.Combine(root, "runtime", "node", "node.exe"),
                Path.GetFullPath(Path.Combine(root, "..", ".tools", "node", "node.exe")),
                Path.GetFullPath(Path.Combine(root, "..", "..", ".tools", "node", "node.exe"))
            };
            foreach (var candidate in candidates) if (File.Exists(candidate)) return candidate;
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var part in path.Split(Path.PathSeparator))
            {
                // PATH entries with invalid characters can make Path.Combine throw; such entries
                // are skipped.
                try
                {
                    var candidate = Path.Combine(part.Trim(), "node.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            // An empty result is not an error here; EnsureReadyAsync reports the missing runtime.
            return string.Empty;
        }

        private static string Quote(string value)
        {
            // Embedded quotes are backslash-escaped; for example, C:\a b\index.js becomes "C:\a
            // b\index.js".
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
