/*
 * Checks the pieces the start command relies on, each with its own input and without a running
 * server. MessageHelper gets frames through the private Message class, StdResponse and SessionData
 * are called directly, and the lock test pairs MutexManager with a python3 child holding the same
 * lock file. The configuration test points ServerLinkAddress at an HttpListener that answers the
 * get-config request, then restores the registry value and rereads the config.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Dms.Common.Configuration.Registry;
using Dms.Common.CSProtocol.WS;
using Dms.Common.Server;
using Dms.Common.Threading;
using Dms.Common.Transport;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace pridarix.Tests
{
    /// <summary>
    /// The rules `start` rests on: frame parsing, the DMS server's envelope and port answer, the
    /// session's protocol check and the lock that lets `stop` end `start` in another process.
    /// </summary>
    public class ServerRulesTests
    {
        /// <summary>
        /// Only Text is needed to hand MessageHelper a frame.
        /// </summary>
        private class Message : IMessage
        {
            public string Text { get; set; }
        }

        [Theory]
        [InlineData("Echo {\"text\":\"a b\"}", "Echo", null, "{\"text\":\"a b\"}")]
        [InlineData("WIAScan#5 {}", "WIAScan", 5, "{}")]
        [InlineData("GC", "GC", null, "{}")]
        [InlineData("Scan#x\n{\"a\":1}", "Scan", null, "{\"a\":1}")]
        public void MessageHelperSplitsCommandIdAndJson(string text, string command, int? id, string json)
        {
            var message = new Message { Text = text };
            Assert.Equal(command, MessageHelper.GetCommand(message));
            Assert.Equal(id, MessageHelper.GetCommandId(message));
            Assert.Equal(json, MessageHelper.GetJSON(message));
        }

        [Fact]
        public void StdResponseGivesDataOrThrows()
        {
            Assert.Equal(3, StdResponse<int>.Deserialize("{\"success\":true,\"data\":3}"));
            // success false throws a ServerException carrying the message, while truncated JSON
            // surfaces as a JsonException.
            Assert.Equal("no", Assert.Throws<ServerException>(() => StdResponse<int>.Deserialize("{\"success\":false,\"message\":\"no\"}")).Message);
            Assert.ThrowsAny<JsonException>(() => StdResponse<int>.Deserialize("{\"success\":"));
        }

        [Theory]
        [InlineData(null, "1.0", true)]
        [InlineData(null, "1.1", false)]
        [InlineData("1.1", "1.1", true)]
        [InlineData("1.2", "1.10", false)]
        public void SessionComparesProtocolVersions(string connected, string wanted, bool expected)
        {
            // With no connected version the session behaves as 1.0 in these cases; versions
            // compare part by part, so 1.2 is below 1.10.
            var session = new SessionData { ConnectedProtocolVersion = connected == null ? null : new Version(connected) };
            Assert.Equal(expected, session.IsProtocolAtLeast(new Version(wanted)));
        }

        [Fact]
        public void MutexManagerSeesALockOfAnotherProcess()
        {
            // A fresh GUID keeps this test's lock file apart from any other.
            var name = "pridarix.test." + Guid.NewGuid();
            using (var mutex = new MutexManager(name))
            {
                using (TestSupport.LockInAnotherProcess(name))
                {
                    Assert.False(mutex.CanAcquire());
                    Assert.False(mutex.Aquire());
                }
                // Once the child has closed its stdin and exited, the lock can be taken.
                Assert.True(mutex.Aquire());
            }
            // The lock file sits in the temp folder under the same name the child used, and is
            // removed here.
            File.Delete(Path.Combine(Path.GetTempPath(), name + ".lock"));
        }

        [Theory]
        [InlineData(404, "", 2166, 2167, 2164, false)]
        [InlineData(500, "", 2166, 2167, 2164, true)]
        [InlineData(200, "{\"success\":false,\"message\":\"no\"}", 2166, 2167, 2164, true)]
        [InlineData(200, "{\"success\":true,\"data\":{\"wsPort\":2300,\"k2oWSPort\":2400}}", 2166, 2167, 2164, false)]
        [InlineData(200, "{\"success\":true,\"data\":{\"wsPort\":2300,\"wssPort\":0,\"k2oWSPort\":2400,\"k2oWSSPort\":2401}}", 2300, 2167, 2400, false)]
        public void ConnectionConfigurationTakesOnlyWholePortPairs(int status, string body, int ws, int wss, int k2oWs, bool error)
        {
            // Registry.GetValue and SetValue need the hive in the key name, unlike the CurrentUser
            // calls.
            const string key = @"HKEY_CURRENT_USER\" + ClientSetupRegConfig.KeyPath;
            var before = Registry.GetValue(key, "ServerLinkAddress", null);
            var port = TestSupport.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // BeginGetContext serves a single request, so the configuration is expected to ask
                // only once.
                listener.BeginGetContext(ar =>
                {
                    var context = listener.EndGetContext(ar);
                    // A path other than /cs.php or a body other than command=get-config gets a
                    // 400, so the expected outcomes also confirm the request's shape.
                    var ok = context.Request.Url.AbsolutePath == "/cs.php" &&
                             new StreamReader(context.Request.InputStream).ReadToEnd() == "command=get-config";
                    context.Response.StatusCode = ok ? status : 400;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }, null);
                try
                {
                    Registry.SetValue(key, "ServerLinkAddress", $"http://127.0.0.1:{port}/");
                    ClientSetupRegConfig.Instance.ReadConfig();
                    // The constructor is not public, so Activator is told to use non-public ones;
                    // creating the instance is what sends the request.
                    var config = (ConnectionConfiguration)Activator.CreateInstance(typeof(ConnectionConfiguration), true);
                    Assert.Equal(error, config.Error != null);
                    Assert.Equal(new[] { ws, wss, k2oWs }, new int[] { config.WSPort, config.WSSPort, config.K2OWSPort });
                }
                finally
                {
                    // Without an earlier value the one written here is deleted instead, and the
                    // config is reread so other tests see the original address.
                    if (before != null)
                        Registry.SetValue(key, "ServerLinkAddress", before);
                    else
                        using (var setup = Registry.CurrentUser.OpenSubKey(ClientSetupRegConfig.KeyPath, true))
                            setup?.DeleteValue("ServerLinkAddress", false);
                    ClientSetupRegConfig.Instance.ReadConfig();
                }
            }
        }
    }
}
