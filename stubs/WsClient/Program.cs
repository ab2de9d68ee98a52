// Stand-in for the DMS web page that talks to pridarix over the WebSocket: sends one command frame
// "Command[#Id] JSON", prints each text frame it receives, one per line, and exits after the reply
// and the asked number of pushes.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace WsClient
{
    /// <summary>
    /// Flags may appear anywhere among the arguments, and the first three other arguments fill
    /// target, command and json in that order. A bad number, a flag with no value or a fourth
    /// positional clears target, so usage is printed and the exit code is 2. A listen run must have
    /// no command and no json, and any other run must have a command. One timeout token covers the
    /// connect, the send and every receive. Binary frames are not printed or counted, and a Close
    /// frame ends the run with 1.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: WsClient.exe <port|ws-url> <Command[#Id]> [json] [--pushes N] [--timeout SEC]\n" +
            "       WsClient.exe <port|ws-url> --listen [--pushes N] [--timeout SEC]\n" +
            "Sends \"<Command[#Id]> <json>\" (json defaults to {}), prints each received frame on its own line,\n" +
            "waits for the reply and N further frames (pushes). --listen sends nothing and waits for N frames\n" +
            "(default 1). Timeout default 30 s. Exit 0 when all arrived, 1 on connect failure or timeout.";

        private static int Main(string[] args)
        {
            string target = null, command = null, json = null;
            int? pushes = null;
            int timeout = 30;
            bool listen = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--pushes") pushes = int.Parse(args[++i]);
                    else if (args[i] == "--timeout") timeout = int.Parse(args[++i]);
                    else if (args[i] == "--listen") listen = true;
                    else if (target == null) target = args[i];
                    else if (command == null) command = args[i];
                    else if (json == null) json = args[i];
                    else throw new ArgumentException(args[i]);
                }
            }
            catch (Exception)
            {
                target = null;
            }
            if (target == null || (command == null) != listen || (listen && json != null))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var uri = new Uri(int.TryParse(target, out int port) ? $"ws://127.0.0.1:{port}/" : target);
            int expected = listen ? (pushes ?? 1) : 1 + (pushes ?? 0);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    socket.ConnectAsync(uri, cts.Token).Wait();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"connect to {uri} failed: {ex.GetBaseException().Message}");
                    return 1;
                }
                try
                {
                    if (!listen)
                    {
                        var frame = Encoding.UTF8.GetBytes(command + " " + (json ?? "{}"));
                        socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, cts.Token).Wait();
                    }
                    var buffer = new byte[8192];
                    for (int received = 0; received < expected; )
                    {
                        using (var message = new MemoryStream())
                        {
                            WebSocketReceiveResult result;
                            do
                            {
                                result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).Result;
                                message.Write(buffer, 0, result.Count);
                            }
                            while (!result.EndOfMessage);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                Console.Error.WriteLine($"closed by the server after {received} of {expected} frames");
                                return 1;
                            }
                            if (result.MessageType != WebSocketMessageType.Text)
                                continue;
                            Console.WriteLine(Encoding.UTF8.GetString(message.ToArray()));
                            received++;
                        }
                    }
                    socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).Wait(2000);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(cts.IsCancellationRequested
                        ? $"timeout after {timeout} s"
                        : "connection failed: " + ex.GetBaseException().Message);
                    return 1;
                }
            }
        }
    }
}
