using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Newtonsoft.Json.Linq;
using pridarix.Server.WS.Services;

namespace pridarix.Tests
{
    /// <summary>
    /// What the test classes share: where the build is, a free port, a WebSocket frame, and a
    /// command handed to the dispatcher as the server does it.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>The tests' build output folder (xunit may run them from a shadow copy).</summary>
        internal static readonly string TestFolder = Path.GetDirectoryName(new Uri(typeof(TestSupport).Assembly.CodeBase).LocalPath);

        internal static readonly string Root = FindRoot(TestFolder);

        /// <summary>The build configuration: the output folder is bin/configuration/net48.</summary>
        internal static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(TestFolder));

        /// <summary>The built program's folder: fdserver.exe with its settings file.</summary>
        internal static string ProgramFolder => Path.Combine(Root, "fdserver", "bin", Configuration, "net48");

        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "pridarix.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void Send(ClientWebSocket ws, string text) =>
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        internal static string Receive(ClientWebSocket ws)
        {
            var buffer = new byte[8192];
            using (var cts = new CancellationTokenSource(10000))
            using (var text = new MemoryStream())
            {
                WebSocketReceiveResult r;
                do
                {
                    r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).Result;
                    text.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }

        /// <summary>
        /// Holds the MutexManager lock of that name in a python3 child process until disposed.
        /// </summary>
        internal static IDisposable LockInAnotherProcess(string name)
        {
            var script = "import fcntl,sys; f=open(sys.argv[1],'a+'); fcntl.lockf(f,fcntl.LOCK_EX,1,0); " +
                         "print('locked',flush=True); sys.stdin.read()";
            var child = Process.Start(new ProcessStartInfo("python3", $"-c \"{script}\" \"{Path.Combine(Path.GetTempPath(), name + ".lock")}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            if (child.StandardOutput.ReadLine() != "locked")
                throw new InvalidOperationException("The child process did not take the lock " + name);
            return new ChildLock(child);
        }

        private class ChildLock(Process child) : IDisposable
        {
            public void Dispose()
            {
                child.StandardInput.Close();
                child.WaitForExit(5000);
            }
        }

        /// <summary>
        /// Runs "Command JSON" through the dispatcher for a page of the given protocol; the reply
        /// as JSON. The dispatcher's exceptions reach the caller.
        /// </summary>
        internal static JObject Dispatch(string text, Version protocol = null)
        {
            var args = new Received { Text = text };
            args.SessionData.ConnectedProtocolVersion = protocol;
            new ServiceDispatcher().OnCommandReceived(null, args);
            return JObject.FromObject(args.CommandResult);
        }

        private class Received : IMessageReceivedEventArgs, IMessage, IClient
        {
            public string Text { get; set; }
            public SessionData SessionData { get; } = new SessionData();
            public IMessage Message => this;
            public IClient Client => this;
            public ResponseBaseMessage CommandResult { get; set; }
            public bool Handled { get; set; }
        }
    }
}
