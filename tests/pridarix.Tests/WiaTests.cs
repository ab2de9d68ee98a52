/*
 * Runs the WIA commands against a local WebSocket server and checks the JSON replies, and calls
 * the WIA helper and service classes directly for their parsing, naming and validation rules. Each
 * server test goes through Ask, which starts a fresh server and sends the commands in order on one
 * connection. Process-wide state that a test changes is restored in a finally block: the device
 * cache, PATH, the default NAPS2 console path, registry keys and files in the shared temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Belmeto.Wia;
using Belmeto.Wia.Api;
using Belmeto.Wia.Configuration;
using Dms.Common.CSProtocol.WS.Driver;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using pridarix.Server.WS.Services;
using pridarix.Server.WS.Services.WIA;
using Xunit;
using static pridarix.Tests.TestSupport;

namespace pridarix.Tests
{
    // The WIA jobs against the virtual scanner of the Interop.WIA stand-in.
    public class WiaTests
    {
        private const string Scanner = @"{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\0000";
        /// <summary>
        /// JsonConvert.ToString quotes the id and escapes its backslash, so Id can be spliced into
        /// a JSON command text as it stands.
        /// </summary>
        private static readonly string Id = JsonConvert.ToString(Scanner);
        private static readonly string TempDir = ScannerServiceBase.GetTempDirectory();

        [Fact]
        public void DeviceSettingsDescribeTheScannerThenComeFromTheCache()
        {
            // The two commands share one connection. The second names a device that does not exist
            // and must fail without affecting the first reply.
            var r = Ask($"WIADeviceSettings {{\"deviceId\":{Id}}}", "WIADeviceSettings {\"deviceId\":\"none\"}");
            var info = r[0]["connectedDeviceInfo"];
            Assert.Equal(Scanner, (string)info["id"]);
            Assert.Equal(new[] { "Flatbed", "Adf", "Duplex" }, info["sources"].Values<string>());
            Assert.Contains(150, info["resolutions"].Values<int>());
            Assert.Equal("Scanner not found!", (string)r[1]["errorMessage"]);

            // A cached description answers without connecting: here for an id no device has.
            var cache = (ConcurrentDictionary<string, ConnectedDeviceInfo>)typeof(ConnectedDeviceInfo)
                .GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The field is private and static, so it is reached by reflection. The entry is built
            // from the real scanner's id, so its reply must match the first reply's description
            // exactly.
            cache["gone"] = ConnectedDeviceInfo.CreateFromCache(Scanner);
            try
            {
                Assert.Equal(info.ToString(), Ask("WIADeviceSettings {\"deviceId\":\"gone\"}")[0]["connectedDeviceInfo"].ToString());
            }
            finally
            {
                // The dictionary lives for the whole process, so the entry is removed even when
                // the assertion fails.
                cache.TryRemove("gone", out _);
            }
        }

        [Fact]
        public void SlotConfigConnectsTheScanner()
        {
            var r = Ask($"WIASlotConfig {{\"deviceID\":{Id}}}")[0];
            Assert.Equal("pridarix Virtual Scanner", (string)r["connectedDeviceInfo"]["name"]);
        }

        [Fact]
        public void RegistryKeepsTheDefaultsAndOpensTheEditorThere()
        {
            const string key = @"Software\ValbeNo\PRIDARIX\WIA\pridarix Virtual Scanner";
            // A fake regedit first on PATH records its arguments.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "regedit-" + Guid.NewGuid().ToString("N"))).FullName;
            var args = Path.Combine(bin, "args");
            // The script writes the arguments it was started with to the args file, so the test
            // can check how the editor was launched.
            File.WriteAllText(Path.Combine(bin, "regedit"), $"#!/bin/sh\necho \"$@\" > '{args}'\n");
            // WaitForExit makes sure the script is executable before any command can start it.
            Process.Start("chmod", $"+x '{bin}/regedit'").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder first on PATH makes this script be found before any other
            // regedit.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                // The first command runs three tasks. The second pairs deviceID with
                // forceConnectUI, which must be refused.
                var r = Ask($"WIARegistry {{\"deviceID\":{Id},\"deleteRegKey\":true,\"writeDefaults\":true,\"openRegedit\":true}}",
                    $"WIARegistry {{\"deviceID\":{Id},\"forceConnectUI\":true}}");
                // The tasks are reported in the order they ran: delete, write defaults, open the
                // editor.
                Assert.Equal(new[] { "Registry key deleted.", "Scanner default properties written into registry.", "Registry editor open initiated." },
                    r[0]["completedTasks"].Values<string>());
                using (var k = Registry.CurrentUser.OpenSubKey(key))
                    Assert.Equal(150, k.GetValue("Resolution"));
                // The editor's LastKey value must hold the full key path, starting with
                // "Computer\HKEY_CURRENT_USER\".
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                    Assert.Equal(@"Computer\HKEY_CURRENT_USER\" + key, k.GetValue("LastKey"));
                // The editor starts asynchronously, so the test polls for the args file up to 50
                // times at 100 ms, about 5 seconds.
                for (int i = 0; i < 50 && !File.Exists(args); i++)
                    Thread.Sleep(100);
                Assert.Equal("-m", File.ReadAllText(args).Trim());
                Assert.Equal("deviceID and forceConnectUI are mutually exclusive!", (string)r[1]["errorMessage"]);
            }
            finally
            {
                // The false argument lets DeleteSubKeyTree pass silently when the key was never
                // written.
                Environment.SetEnvironmentVariable("PATH", path);
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Directory.Delete(bin, true);
            }
        }

        [Theory]
        [InlineData("\"adf\":true,\"colorType\":\"Gray\",\"brightness\":10", 3, "-B10_C")]
        [InlineData("\"flatbed\":true", 1, "-B_C")]
        public void ScanSavesEveryPageWithItsThumbnail(string source, int pages, string tag)
        {
            // The number after "#" is the batch number; it shows up as "-5-" in every temp file
            // name.
            var r = Ask($"WIAScan#5 {{\"deviceId\":{Id},\"resolution\":75,{source}}}")[0];
            var items = r["scannedItems"].ToArray();
            try
            {
                Assert.True((bool)r["success"]);
                Assert.Equal(pages, items.Length);
                foreach (var item in items)
                {
                    // The name is "wia-", eight digits, the batch, six digits, then the settings
                    // tag and an optional numeric counter. For example, brightness 10 gives the
                    // tag "-B10_C" and the defaults give "-B_C".
                    Assert.Matches($@"^wia-\d{{8}}-5-\d{{6}}{tag}(-\d+)?\.jpg$", (string)item["tempFileName"]);
                    // ChangeExtension turns "a.jpg" into "a.thumb.jpg", the name the thumbnail is
                    // expected to have beside its page.
                    Assert.True(File.Exists(Path.Combine(TempDir, Path.ChangeExtension((string)item["tempFileName"], ".thumb.jpg"))));
                }
            }
            finally
            {
                // Both the page and its thumbnail are deleted by the names from the reply, even
                // when an assertion failed.
                foreach (var item in items)
                {
                    File.Delete(Path.Combine(TempDir, (string)item["tempFileName"]));
                    File.Delete(Path.Combine(TempDir, (string)item["thumbnailFileName"]));
                }
            }
        }

        /// <summary>
        /// The rows cover a cancel with code 0, a rejection with no code, a WIA property error, and
        /// a custom -1 written as its unsigned value.
        /// </summary>
        [Theory]
        [InlineData("\"deviceId\":\"none\"", "Canceled", 0u)]
        [InlineData("\"deviceId\":ID,\"adf\":true,\"flatbed\":true", "Flatbed and ADF are mutually exclusive!", null)]
        [InlineData("\"deviceId\":ID,\"flatbed\":true,\"resolution\":250", "Property Horizontal Resolution: value 250 is not valid", 0x80070057u)]
        [InlineData("\"deviceId\":\"NAPS2/p\"", "NAPS2 console not found: not configured", 4294967295u)] // custom error -1
        public void ScanFailures(string args, string message, uint? errorCode)
        {
            var saved = Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath;
            // Clearing the static default path makes the NAPS2 lookup fail with "not configured".
            // Since the value is shared by the whole process, it is restored afterwards.
            Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath = null;
            try
            {
                // The placeholder ID is replaced with the quoted device id.
                var r = Ask("WIAScan {" + args.Replace("ID", Id) + "}")[0];
                Assert.Equal(message, (string)r["errorMessage"]);
                Assert.Equal(errorCode, (uint?)r["errorCode"]);
                // A null or zero code skips this check. Otherwise the first WIA error holds the
                // same bits as a signed int: 0x80070057 becomes -2147024809, and 4294967295
                // becomes -1.
                if (errorCode > 0)
                    Assert.Equal(unchecked((int)errorCode.Value), (int)r["wiaErrors"][0]["code"]);
            }
            finally
            {
                Dms.NAPS2.Naps2PathHelper.DefaultConsoleExePath = saved;
            }
        }

        [Fact]
        public void MappedWiaErrorGivesItsId()
        {
            // The stand-in's device gives no WIA error of the map (its feeder never runs empty).
            Assert.Equal("WIA_ERROR_PAPER_EMPTY", WIAScanService.ToWiaError(new COMException("x", unchecked((int)0x80210003))).Id);
        }

        [Fact]
        public void GetFileReturnsADataUri()
        {
            var name = "get-" + Guid.NewGuid().ToString("N") + ".jpg";
            // The four bytes encode to "/9gBAg==", and the .jpg name selects image/jpeg as the
            // media type.
            File.WriteAllBytes(Path.Combine(TempDir, name), new byte[] { 0xFF, 0xD8, 1, 2 });
            try
            {
                var r = Ask($"WIAGetFile {{\"tempFileName\":\"{name}\",\"useDataUri\":true}}")[0];
                Assert.Equal("data:image/jpeg;base64,/9gBAg==", (string)r["data"]);
                // fileSize counts the 4 raw bytes, not the 8 characters of their base64 form.
                Assert.Equal(4, (int)r["fileSize"]);
            }
            finally
            {
                File.Delete(Path.Combine(TempDir, name));
            }
        }

        [Fact]
        public void UploadFileSendsItToTheUploadPage()
        {
            var name = "up-" + Guid.NewGuid().ToString("N") + ".jpg";
            File.WriteAllText(Path.Combine(TempDir, name), "scanned page");
            string url = null, body = null;
            // The handler records the request path and body, then answers with the upload id taken
            // from the request. So the reply's uploadId comes from what the service sent.
            using (var dms = new EditAttachmentTests.Dms(ctx =>
            {
                url = ctx.Request.Url.PathAndQuery;
                body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // This reads the value of the multipart form field upload_id. With the arguments
                // below it must be "u/3", the transportUID and preferredUploadIndex joined by a
                // slash.
                var id = Regex.Match(body, "name=\"upload_id\"\r\n\r\n([^\r]*)").Groups[1].Value;
                return Encoding.UTF8.GetBytes($"{{\"success\":true,\"data\":{{\"uploadId\":\"{id}\",\"size\":12}}}}");
            }))
            {
                try
                {
                    var r = Ask($"WIAUploadFile {{\"tempFileName\":\"{name}\",\"transportUID\":\"u\",\"preferredUploadIndex\":3,\"serverPath\":\"{dms.Url}\"}}")[0];
                    Assert.Equal("u/3", (string)r["uploadId"]);
                    Assert.Equal(12, (int)r["fileSize"]);
                    // The temp file name is passed as sID, followed by JSON=1.
                    Assert.StartsWith($"/ajax/k4/upload.ajax.php?sID={name}&JSON=1", url);
                    Assert.Contains("scanned page", body);
                }
                finally
                {
                    File.Delete(Path.Combine(TempDir, name));
                }
            }
        }

        [Theory]
        [InlineData("../x")]
        [InlineData(@"..\x")]
        [InlineData("../pridarix2/x")]
        [InlineData("ABSOLUTE")]
        public void FilesOutsideTheTempFolderAreRefused(string name)
        {
            // ABSOLUTE is replaced with an absolute path in the system temp folder. The other rows
            // use parent steps with either separator.
            name = name == "ABSOLUTE" ? Path.Combine(Path.GetTempPath(), "x") : name;
            // Both constructors check the name before any file is touched. Only the message is
            // compared, so any exception type passes.
            Assert.Equal("Invalid file name!", Assert.ThrowsAny<Exception>(() =>
                new WIAGetFileService(new WIAGetFileService.Params { TempFileName = name })).Message);
            Assert.Equal("Invalid file name!", Assert.ThrowsAny<Exception>(() =>
                new WIAUploadFileService(new WIAUploadFileService.Params { TempFileName = name })).Message);
        }

        [Theory]
        [InlineData("x.JPG", ".jpg")]
        [InlineData("jpeg", ".jpg")]
        [InlineData(".tif", ".tiff")]
        [InlineData("a.doc", null)]
        [InlineData(null, null)]
        public void ImageFormatIsFoundByName(string name, string extension)
        {
            // Matching ignores case and any leading name or dot. ".tif" maps to ".tiff", while
            // unknown names and null give null.
            Assert.Equal(extension, WiaImageFormat.FindByName(name)?.Extension);
        }

        [Theory]
        [InlineData("a4", "Color", "A4/Color")]
        [InlineData("Auto", "gray", "/Grayscale")]
        [InlineData(null, "Text", "/BlackWhite")]
        [InlineData("A0", "Color", "ArgumentException")]
        [InlineData("Letter", "Sepia", "ArgumentException")]
        public void ScannerSettingsParsePaperAndColour(string paper, string colour, string expected)
        {
            // Paper and colour names are parsed without regard to case. "Auto" and null leave the
            // paper size empty, so only "/" and the colour remain. An unknown paper or colour
            // throws, and the expected text is then the exception's type name.
            var s = new ScannerSettings();
            try
            {
                s.ParsePaperSize(paper);
                s.ParseColorFormat(colour);
                Assert.Equal(expected, s.PaperSize + "/" + s.ColorFormat);
            }
            catch (ArgumentException e)
            {
                Assert.Equal(expected, e.GetType().Name);
            }
        }

        [Theory]
        [InlineData(0, "", @"^wia-\d{8}-\d{6}(-\d+)?\.jpg$")]
        [InlineData(7, "-B10_C", @"^wia-\d{8}-7-\d{6}-B10_C(-\d+)?\.jpg$")]
        public void TempNamesAreReservedAndUnique(int batch, string suffix, string pattern)
        {
            // Two back-to-back calls with the same arguments must still give different paths.
            // Batch 0 leaves the batch number out of the name.
            var a = WIAHelper.GetTempFileName(WiaImageFormat.Jpeg, batch, suffix);
            var b = WIAHelper.GetTempFileName(WiaImageFormat.Jpeg, batch, suffix);
            try
            {
                Assert.Equal(TempDir, Path.GetDirectoryName(a));
                Assert.Matches(pattern, Path.GetFileName(a));
                Assert.Matches(pattern, Path.GetFileName(b));
                Assert.NotEqual(a, b);
            }
            finally
            {
                File.Delete(a);
                File.Delete(b);
            }
        }

        [Theory]
        [InlineData(".jpg", "image/jpeg")]
        [InlineData(".tiff", "image/tiff")]
        [InlineData(".JPG", "Filename extension is not supported!")]
        public void MimeFromExtension(string extension, string expected)
        {
            string mime;
            try
            {
                // Unlike FindByName, this lookup is exact: ".JPG" throws. The message is kept as
                // the result, so both outcomes compare against one expected string.
                mime = WIAHelper.MimeFromExtension(extension);
            }
            catch (Exception e)
            {
                mime = e.Message;
            }
            Assert.Equal(expected, mime);
        }

        // The replies to the commands sent on one connection to a fresh server.
        private static JObject[] Ask(params string[] commands)
        {
            // Every call gets its own server on a free port with a new dispatcher. Only static
            // state survives between calls.
            using (var server = new ServerInfo(FreePort(), new ServiceDispatcher().OnCommandReceived))
            using (var ws = new ClientWebSocket())
            {
                server.Start();
                ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/"), CancellationToken.None).Wait();
                // Each command waits for its reply before the next is sent, so the replies line up
                // with the commands. ToArray runs the lazy Select while the socket and server are
                // still open.
                return commands.Select(c =>
                {
                    Send(ws, c);
                    return JObject.Parse(Receive(ws));
                }).ToArray();
            }
        }
    }
}
