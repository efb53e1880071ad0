using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Win_Elite_App.NamePipe
{
    public delegate void DelegateMessage_GetPlanName(string args);

    public static class PipeDef
    {
        /// <summary>
        /// The pipe on which the running instance takes the arguments of a second start.
        /// </summary>
        public const string _ElitePipeName = "GarnoViaV3Pipe";

        /// <summary>
        /// The fixed size of one message; the receiver strips the trailing NULs.
        /// </summary>
        public const int BufferSize = 1024;
    }

    /// <summary>
    /// Listens on a named pipe and hands each message (a plan GUID or "&lt;BringToTop&gt;") to
    /// PipeMessage_GetPlanName, on the listener's thread.
    /// </summary>
    public class PipeServer
    {
        public event DelegateMessage_GetPlanName PipeMessage_GetPlanName;

        public void Listen(string pipeName)
        {
            Thread listener = new Thread(() => ListenLoop(pipeName)) { IsBackground = true };
            listener.Start();
        }

        private void ListenLoop(string pipeName)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        byte[] buffer = new byte[PipeDef.BufferSize];
                        int read = 0;
                        int n;
                        while (read < buffer.Length && (n = server.Read(buffer, read, buffer.Length - read)) > 0)
                        {
                            read += n;
                        }
                        PipeMessage_GetPlanName?.Invoke(Encoding.UTF8.GetString(buffer));
                    }
                }
                catch (Exception ex)
                {
                    AppLog.LogEX("Pipe server", ex.ToString());
                    Thread.Sleep(1000);
                }
            }
        }
    }

    public class PipeClient
    {
        /// <summary>
        /// Sends one message to the pipe's server, waiting at most timeOut ms for it.
        /// </summary>
        public bool SendMsg(string pipeName, string msg, int timeOut)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(timeOut);
                    byte[] buffer = new byte[PipeDef.BufferSize];
                    byte[] text = Encoding.UTF8.GetBytes(msg);
                    Array.Copy(text, buffer, Math.Min(text.Length, buffer.Length));
                    client.Write(buffer, 0, buffer.Length);
                    client.Flush();
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Pipe client", ex.ToString());
                return false;
            }
        }
    }
}
