/*
 * Drives a real ServerInfo with the program's ServiceDispatcher over a loopback WebSocket, sending
 * frames with TestSupport.Send and reading one reply per frame with TestSupport.Receive. The
 * constructor sets the entry assembly, starts the server on a free port and connects before any
 * test runs; Dispose closes the client, then the server. The tests cover echo, notifications, GC
 * cleanup of the temp folder, error replies that keep the connection open, CSSettings with the
 * registry, and a push from server to client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Belmeto.Configuration.Application;
using Dms.Common.CSProtocol.WS.Driver;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using pridarix.Server.WS.Push;
using pridarix.Server.WS.Services;
using Xunit;

namespace pridarix.Tests
{
    /// <summary>
    /// The WebSocket jobs of `start`: a real ServerInfo with the program's ServiceDispatcher on a
    /// free loopback port, driven by ClientWebSocket as the DMS page drives it.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly ServerInfo _server;
        private readonly ClientWebSocket _client = new ClientWebSocket();

        public ServerTests()
        {
            AssemblyHelper.EntryAssembly = typeof(Invoker).Assembly; // CSSettings' exeInfo reads it
            var port = TestSupport.FreePort();
            // Start comes before ConnectAsync so the client finds a listening port; Wait blocks
            // until the handshake is done.
            _server = new ServerInfo(port, new ServiceDispatcher().OnCommandReceived);
            _server.Start();
            _client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Waits at most ten seconds for one whole message, however many frames it spans.
        /// </summary>
        private JObject Receive() => JObject.Parse(TestSupport.Receive(_client));

        /// <summary>
        /// Each frame is expected to get exactly one reply, read right after sending.
        /// </summary>
        private JObject Send(string frame)
        {
            TestSupport.Send(_client, frame);
            return Receive();
        }

        [Fact]
        public void EchoAnswersTextVersionAndCommandId()
        {
            // The #7 after the command comes back as commandId, and version is the assembly
            // version cut to three parts.
            var reply = Send("Echo#7 {\"text\":\"hi\"}");
            Assert.Equal(7, (int)reply["commandId"]);
            Assert.Equal("hi", (string)reply["echo"]);
            Assert.Equal(typeof(Invoker).Assembly.GetName().Version.ToString(3), (string)reply["version"]);
        }

        [Fact]
        public void NotifyShowsToastAndRejectsInvalidTimeout()
        {
            var text = "hello " + Guid.NewGuid();
            Assert.True((bool)Send("Notify {\"title\":\"T\",\"text\":\"" + text + "\"}")["success"]);
            // The toast is checked through the "title | text" line it leaves in toasts.log in the
            // temp folder; the GUID makes that line unique.
            Assert.Contains("T | " + text, File.ReadAllText(Path.Combine(Path.GetTempPath(), "toasts.log")));

            // A negative timeout is refused with success false and an errorMessage reply.
            var reply = Send("Notify {\"timeout\":-1,\"text\":\"x\"}");
            Assert.False((bool)reply["success"]);
            Assert.Equal("Invalid timeout", (string)reply["errorMessage"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GCDeletesOldFilesOfTheTempFolderOnly(bool dry)
        {
            // old and recent sit in the scanner temp folder, while outside sits one level up and
            // is named in the request only through a ../ path.
            var old = Path.Combine(ScannerServiceBase.GetTempDirectory(), Guid.NewGuid() + ".jpg");
            var recent = Path.Combine(ScannerServiceBase.GetTempDirectory(), Guid.NewGuid() + ".jpg");
            var outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            foreach (var file in new[] { old, recent, outside })
                File.WriteAllText(file, "x");
            // With an age of 00:30:00, old is an hour back so it qualifies; outside is an hour
            // back too, so its age alone would not spare it.
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(outside, DateTime.Now.AddHours(-1));
            try
            {
                var reply = Send($"GC {{\"age\":\"00:30:00\",\"dry\":{(dry ? "true" : "false")},\"verbose\":true," +
                                 $"\"files\":[\"{Path.GetFileName(old)}\",\"{Path.GetFileName(recent)}\",\"../{Path.GetFileName(outside)}\"]}}");
                // Two of the three names are listed, one deleted and one skipped; deletedCount is
                // 1 in dry mode as well, yet the file stays there.
                Assert.Equal(2, ((JArray)reply["files"]).Count);
                Assert.Equal(1, (int)reply["stat"]["deletedCount"]);
                Assert.Equal(1, (int)reply["stat"]["skippedCount"]);
                Assert.Equal(dry, File.Exists(old));
                Assert.True(File.Exists(recent) && File.Exists(outside));
            }
            finally
            {
                // Runs even on failure; File.Delete does not throw for a file GC already removed.
                foreach (var file in new[] { old, recent, outside })
                    File.Delete(file);
            }
        }

        [Fact]
        public void FailedCommandsLeaveTheConnectionUsable()
        {
            // An unsupported command and an unknown one each get an errorMessage reply, and the
            // Echo after them shows the same socket still works.
            var reply = Send("RefreshGrid {\"gridClass\":\"x\"}");
            Assert.False((bool)reply["success"]);
            Assert.Equal("Command not supported!", (string)reply["errorMessage"]);

            Assert.Equal("Command Nonsense is unknown!", (string)Send("Nonsense")["errorMessage"]);

            Assert.Equal("again", (string)Send("Echo {\"text\":\"again\"}")["echo"]);
        }

        [Fact]
        public void CSSettingsStoresSlotsAndReloadsTheRegistry()
        {
            // Read by full path with the hive so the test can check what CSSettings wrote.
            const string key = @"HKEY_CURRENT_USER\Software\ValbeNo\PRIDARIX";
            var before = (string)Registry.GetValue(key, "Slot2", null);
            try
            {
                // slotData is a JSON string inside the JSON, hence the escaped quotes; protocol
                // 1.1 comes back as the session's protocol.
                var reply = Send("CSSettings {\"protocol\":\"1.1\",\"slotNumber\":2,\"slotData\":\"{\\\"slotName\\\":\\\"s2\\\"}\"}");
                Assert.Equal("1.1", (string)reply["sessionProtocol"]);
                Assert.Equal("{\"slotName\":\"s2\"}", (string)reply["slots"]["2"]);
                Assert.NotNull(reply["exeInfo"]["version"]);
                Assert.NotNull(reply["features"]);
                Assert.Equal("{\"slotName\":\"s2\"}", Registry.GetValue(key, "Slot2", null));

                // Written straight to the registry, so the new text shows up only if reload:true
                // makes the command read it again.
                Registry.SetValue(key, "Slot2", "{\"slotName\":\"edited\"}");
                Assert.Equal("{\"slotName\":\"edited\"}", (string)Send("CSSettings {\"reload\":true}")["slots"]["2"]);

                // Slot number 12 is refused, with SlotNumber named in the message.
                reply = Send("CSSettings {\"slotNumber\":12}");
                Assert.False((bool)reply["success"]);
                Assert.Contains("SlotNumber", (string)reply["errorMessage"]);
            }
            finally
            {
                // Puts the slot back through ScanRegConfig, whatever the test left there.
                Setup.ScanRegConfig.Instance.Slot2 = before;
            }
        }

        [Fact]
        public void PushReachesOpenClients()
        {
            // The server may not count the client yet right after the handshake, so this polls for
            // up to about a second.
            for (var i = 0; i < 50 && _server.ClientCount == 0; i++)
                Thread.Sleep(20);
            // PushToClients returns how many clients it reached, here the one client, and the push
            // then arrives without any request before it.
            Assert.Equal(1, _server.PushToClients(new PushGridRefresh("docs")));
            var push = Receive();
            Assert.Equal("RefreshGrid", (string)push["push"]);
            Assert.Equal("docs", (string)push["gridClass"]);
        }
    }
}
