using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MeltetixDmgr.Common
{
    public delegate void MessageDmgrHandler(MessageDmgr msg, out MessageDmgr outMsg);

    /// <summary>
    /// Serves one client after another on the pipe PipeName until disposed: reads one line of JSON
    /// as a MessageDmgr, hands it to onMessage, and writes back the reply as one line when there is one.
    /// </summary>
    public class NamedPipesServerDmgr : IDisposable
    {
        public const string PipeName = "MeltetixDmgr";

        public event MessageDmgrHandler onMessage;

        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private NamedPipeServerStream pipe;

        /// <summary>
        /// Returns once the pipe is listening; clients are served in the background.
        /// </summary>
        public Task InitializeAsync()
        {
            pipe = NewPipe();
            Task.Run(Serve);
            return Task.FromResult(0);
        }

        private static NamedPipeServerStream NewPipe()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task Serve()
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(cancel.Token);
                    var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, true);
                    var line = await reader.ReadLineAsync();
                    if (line != null)
                    {
                        MessageDmgr reply = null;
                        var handler = onMessage;
                        if (handler != null)
                            handler(JsonConvert.DeserializeObject<MessageDmgr>(line), out reply);
                        if (reply != null)
                        {
                            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply) + "\n");
                            await pipe.WriteAsync(bytes, 0, bytes.Length);
                            await pipe.FlushAsync();
                        }
                    }
                }
                catch (Exception) when (!cancel.IsCancellationRequested)
                {
                    // A client that breaks off or sends no JSON ends its turn; the next one is served.
                }
                catch (Exception)
                {
                    break;
                }
                // The next instance listens before this one goes, so that a client waiting to
                // connect is not dropped in between.
                var done = pipe;
                if (!cancel.IsCancellationRequested)
                    pipe = NewPipe();
                done.Dispose();
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            pipe?.Dispose();
        }
    }
}
