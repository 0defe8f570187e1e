/*
 * Lets a second launch wake the first through a named pipe. The running instance calls Start to
 * listen on a background thread, and a new launch calls NotifyExistingInstance to send the text
 * "activate". Each connection is read to end of stream, and a case-insensitive match runs the
 * callback on the listener thread. Dispose cancels the loop, then makes a dummy connection that
 * releases the blocking WaitForConnection before joining the thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace MofangShell
{
    internal sealed class SingleInstance : IDisposable
    {
        private const string PipeName = "GalvorioNumberCube.DesktopShell.v1";
        private readonly Action _activate;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private Thread _thread;

        public SingleInstance(Action activate)
        {
            _activate = activate;
        }

        public void Start()
        {
            _thread = new Thread(ListenLoop);
            _thread.IsBackground = true;
            _thread.Name = "MofangShell.ActivationPipe";
            _thread.Start();
        }

        public static void NotifyExistingInstance()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None))
                {
                    // Waits up to 1.2 s; if no instance is listening, the timeout exception is
                    // swallowed and nothing is sent.
                    client.Connect(1200);
                    var bytes = Encoding.UTF8.GetBytes("activate");
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch { }
        }

        private void ListenLoop()
        {
            while (!_cancel.IsCancellationRequested)
            {
                try
                {
                    // A single-instance server is created for each client, so connections are
                    // handled one at a time.
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        server.WaitForConnection();
                        // The dummy connection from Dispose lands here and ends the loop without
                        // running the callback.
                        if (_cancel.IsCancellationRequested) break;
                        // leaveOpen is true because the outer using disposes the pipe; ReadToEnd
                        // returns when the client closes its end.
                        using (var reader = new StreamReader(server, Encoding.UTF8, false, 128, true))
                        {
                            var text = reader.ReadToEnd();
                            // The callback runs on the pipe thread, so any UI work it does must be
                            // marshalled by the caller.
                            if (string.Equals(text, "activate", StringComparison.OrdinalIgnoreCase)) _activate();
                        }
                    }
                }
                catch
                {
                    // A failure on one connection is ignored and the loop waits for the next
                    // client, unless cancellation was requested.
                    if (_cancel.IsCancellationRequested) break;
                }
            }
        }

        public void Dispose()
        {
            _cancel.Cancel();
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out)) client.Connect(100);
            }
            catch { }
            // The join is bounded at 500 ms; as a background thread, the listener cannot keep the
            // process alive anyway.
            if (_thread != null && _thread.IsAlive) _thread.Join(500);
            _cancel.Dispose();
        }
    }
}
