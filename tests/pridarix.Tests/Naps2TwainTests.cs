/*
 * Tests NAPS2 profiles offered as scanner devices, NAPS2 console scans, and TWAIN scanning with
 * upload, sending commands through Dispatch as the server would. The constructor writes the paths
 * of the stub executables into the setup registry key, keeping the earlier values in _saved,
 * copies a profiles.xml into a temporary XDG_CONFIG_HOME, and reloads ClientSetupRegConfig and
 * Detector so the new values take effect. Dispose undoes all three the same way. DmsServer and
 * Loopback give the scan and upload tests an HTTP endpoint on a free loopback port, the first as a
 * python3 process, the second as an in-process HttpListener.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Belmeto.Configuration.Application;
using Dms.Common.Configuration.Registry;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Dms.NAPS2;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using pridarix.Server;
using pridarix.Server.WS.Services;
using pridarix.Server.WS.Services.TwainScan.ntclscan;
using pridarix.Server.WS.Services.WIA.Simulation;
using pridarix.Setup;
using Xunit;
using static pridarix.Tests.TestSupport;

namespace pridarix.Tests;

/// <summary>
/// NAPS2 profiles as scanners and TWAIN scanning with the stand-ins the solution builds. Each test
/// points the setup registry at them and NAPS2's profiles (XDG_CONFIG_HOME) at a temp folder, and
/// restores both.
/// </summary>
public class Naps2TwainTests : IDisposable
{
    /// <summary>
    /// Maps each registry value name to what was there before the test, null where nothing was, so
    /// Dispose deletes such values instead of restoring them.
    /// </summary>
    private readonly Dictionary<string, object> _saved = new Dictionary<string, object>();
    /// <summary>
    /// A random folder under temp that serves as XDG_CONFIG_HOME, so profiles are read from the
    /// copy placed there; Dispose deletes it with its content.
    /// </summary>
    private readonly string _config = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public Naps2TwainTests()
    {
        SetRegistry("TwainScan", Stub("TwainScan", "TwainScan.exe"));
        SetRegistry("Naps2ConsoleExePath", Stub("Naps2Console", "NAPS2.Console.exe"));
        // Set like the other values so that it is saved and put back as well.
        SetRegistry("Naps2Arguments", "");
        Directory.CreateDirectory(Path.Combine(_config, "NAPS2"));
        File.Copy(Path.Combine(Root, "stubs", "Naps2Console", "profiles.xml"), ProfilesFile);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        // ??= keeps an entry assembly that another test class has already set; only a null one is
        // replaced.
        AssemblyHelper.EntryAssembly ??= typeof(ServiceDispatcher).Assembly;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(_config, true);
        // Values that did not exist before are deleted and the rest are written back, then both
        // config objects are reread so later tests see the original paths.
        using (var key = Registry.CurrentUser.CreateSubKey(ClientSetupRegConfig.KeyPath))
            foreach (var pair in _saved)
                if (pair.Value == null) key.DeleteValue(pair.Key, false); else key.SetValue(pair.Key, pair.Value);
        ClientSetupRegConfig.Instance.ReadConfig();
        Detector.UpdateConfigFromRegistry();
    }

    [Fact] // needs Belmeto.Wia
    public void DeviceListHasOneScannerPerProfile()
    {
        var ids = Send("WIADeviceList", "{}")["scanners"].Select(s => (string)s["id"]);
        // Only ids starting with NAPS2/ are compared, so devices from other drivers in the list do
        // not affect the outcome.
        Assert.Equal(new[] { "NAPS2/Flatbed", "NAPS2/Feeder", "NAPS2/Office-Feeder" }, ids.Where(id => id.StartsWith("NAPS2/")));
    }

    [Fact] // needs Belmeto.Wia
    public void DeviceSettingsOfAProfileAreLegacyOverProtocol10()
    {
        var legacy = Send("WIADeviceSettings", "{\"deviceId\":\"NAPS2/Feeder\"}", new Version(1, 0));
        var current = Send("WIADeviceSettings", "{\"deviceId\":\"NAPS2/Feeder\"}", new Version(1, 1));
        Assert.Equal("NAPS2/Feeder", (string)current["connectedDeviceInfo"]["id"]);
        // The protocol 1.0 and 1.1 replies must differ, and 1.1 reports the profile as the
        // connected device.
        Assert.False(JToken.DeepEquals(legacy, current));
    }

    [Fact] // needs Belmeto.Wia and Thumbnail.ResizeImage
    public void ScanWithAFeederProfileGivesTwoPagesAndAnUnknownOneTheNaps2Error()
    {
        var items = Send("WIAScan", "{\"deviceId\":\"NAPS2/Feeder\"}")["scannedItems"].ToArray();
        // Each item names a page file and a thumbnail under temp/pridarix; a null name becomes
        // "-", so the File.Exists check fails with a readable path instead of Path.Combine
        // throwing on null.
        var files = items.SelectMany(i => new[] { i["tempFileName"], i["thumbnailFileName"] })
            .Select(name => Path.Combine(Path.GetTempPath(), "pridarix", (string)name ?? "-")).ToArray();
        Assert.Equal(2, items.Length);
        Assert.All(files, file => Assert.True(File.Exists(file), file));
        Array.ForEach(files, File.Delete);

        var failed = Send("WIAScan", "{\"deviceId\":\"NAPS2/Nope\"}");
        // An unknown profile gives a reply with an error code and the NAPS2 error text, not an
        // exception.
        Assert.Equal(4294967295, (long)failed["errorCode"]);
        Assert.Equal("Profile not found: Nope", (string)failed["errorMessage"]);
    }

    [Theory]
    [InlineData("1.0", "{\"deviceID\":\"NAPS2/Feeder\",\"slotName\":\"a\"}", true)]
    [InlineData(null, "{\"deviceID\":\"NAPS2/Feeder\"}", true)]
    [InlineData("1.0", "no json", true)]
    [InlineData("1.0", "{\"deviceID\":\"NAPS2/Feeder\",\"paperSize\":\"A4\"}", false)]
    [InlineData("1.0", "{\"deviceID\":\"WIA-1\"}", false)]
    [InlineData("1.1", "{\"deviceID\":\"NAPS2/Feeder\"}", false)]
    public void CSSettingsHidesSimulatedSlotsFromProtocol10(string protocol, string slot, bool hidden)
    {
        // ScanRegConfig.Instance is shared by all tests, so Slot9 is put back in finally even when
        // an assertion fails.
        var old = ScanRegConfig.Instance.Slot9;
        try
        {
            ScanRegConfig.Instance.Slot9 = slot;
            var reply = Send("CSSettings", "{}", protocol == null ? null : Version.Parse(protocol));
            // Per the cases, over protocol 1.0 or no protocol, a NAPS2 slot without paperSize and
            // text that is not JSON come back null, while a slot with paperSize, a device of
            // another driver, or any slot over 1.1 come back unchanged.
            Assert.Equal(hidden ? null : slot, (string)reply["slots"]["9"]);
        }
        finally
        {
            ScanRegConfig.Instance.Slot9 = old;
        }
    }

    [Fact]
    public void CSSettingsReloadTakesTheNaps2PathFromTheRegistry()
    {
        // Only the registry is written, not ClientSetupRegConfig, so the new path can come only
        // from the reload the command performs; Dispose restores the value because the constructor
        // saved this name.
        using (var key = Registry.CurrentUser.CreateSubKey(ClientSetupRegConfig.KeyPath))
            key.SetValue("Naps2ConsoleExePath", "/elsewhere/NAPS2.Console.exe");
        Assert.True((bool)Send("CSSettings", "{\"reload\":true}")["success"]);
        Assert.Equal("/elsewhere/NAPS2.Console.exe", Naps2PathHelper.DefaultConsoleExePath);
    }

    [Fact]
    public void ScanUploadsThePdfAndItsThumbnailAndDeletesThem()
    {
        using (var dms = new DmsServer())
        {
            // The SESSION_ID in the query string must reach the server as a posted field, and the
            // upload ids are expected as transportUID/preferredUploadIndex, with -thumb added for
            // the thumbnail.
            var reply = Send("Scan", "{\"serverPath\":\"" + dms.Url + "?SESSION_ID=abc\",\"clientVersion\":\"1.2\"," +
                "\"transportUID\":\"u\",\"preferredUploadIndex\":2,\"sColor\":1,\"sRes\":50,\"sFDelete\":\"1\"}");
            Assert.Equal(new[] { "u/2", "u/2-thumb" }, new[] { (string)reply["uploadId"], (string)reply["thumbUploadId"] });
            var pdf = Path.Combine(dms.Data, (string)reply["path"]);
            Assert.Equal(new FileInfo(pdf).Length, (long)reply["size"]);
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Assert.True(File.Exists(Path.Combine(dms.Data, (string)reply["thumbPath"])));
            Assert.Equal("abc", (string)JObject.Parse(File.ReadAllText(pdf + ".fields.json"))["fields"]["SESSION_ID"]);
            var local = Path.GetFileName(pdf).Split(new[] { '-' }, 2)[1]; // stored as "<n>-<local name>"
            // No file starting with the local name may remain in the temp directory once the
            // upload is done, since sFDelete was 1.
            Assert.Empty(Directory.GetFiles(Helper.GetTempDirectory(), local + "*"));
        }
    }

    [Theory]
    [InlineData("{\"clientVersion\":\"1.2\"}", "ServerPath")]
    [InlineData("{\"serverPath\":\"http://x/\",\"clientVersion\":\"1.1\"}", "PropRoot")]
    [InlineData("{\"serverPath\":\"http://x/\"}", "PropRoot")]
    [InlineData("{\"serverPath\":\"http://x/\",\"clientVersion\":\"1.2\",\"sColor\":7}", "Unsupported color mode 7")]
    public void ScanFailsWithoutItsParametersOrWhenTwainScanFails(string json, string error)
    {
        // The cases fail for a missing serverPath, a clientVersion below 1.2 or none at all, and a
        // color mode the TWAIN program refuses; errorMessage is matched as a substring.
        var reply = Send("Scan", json);
        Assert.False((bool)reply["success"]);
        Assert.Contains(error, (string)reply["errorMessage"]);
    }

    [Theory]
    [InlineData("{\"success\":true,\"data\":{\"uploadId\":\"x\",\"size\":5}}", "./")]
    [InlineData("{\"success\":false,\"message\":\"quota\",\"error\":\"old\"}", "quota")]
    [InlineData("{\"success\":false,\"error\":\"old\"}", "old")]
    [InlineData("<html>", "no uploadresult or not succeeded")]
    public void ScanReadsTheUploadAnswer(string answer, string expected)
    {
        using (var server = new Loopback(answer))
        {
            var reply = Send("Scan", "{\"serverPath\":\"" + server.Url + "\",\"clientVersion\":\"1.2\",\"sRes\":50}");
            // A success whose data has no path gives the local name, which starts with "./"; a
            // failure prefers message over error, and a body that is not JSON gives the fixed
            // text.
            if ((bool)reply["success"])
                Assert.StartsWith(expected, (string)reply["path"]); // no path: the local name
            else
                Assert.Equal(expected, (string)reply["errorMessage"]);
        }
    }

    [Fact]
    public void UploadFileExPostsOneMultipartBody()
    {
        var file = Path.Combine(_config, "page.pdf");
        var content = new byte[] { 1, 2, 0, 255 };
        File.WriteAllBytes(file, content);
        using (var server = new Loopback("done"))
        {
            // The first collection goes into the query string, each pair ending in '&', and the
            // second becomes form fields placed before the file part.
            Assert.Equal("done", Helper.UploadFileEx(file, server.Url + "up.php", "f", "application/pdf",
                new NameValueCollection { { "sID", "x" } }, new NameValueCollection { { "id", "u/1" }, { "n", "é" } }, null));
            Assert.Equal("/up.php?sID=x&", server.RawUrl);
            // The boundary is generated per request, so it is read from Content-Type and
            // substituted for B; in the head text only the boundary markers hold a capital B, so
            // Replace changes nothing else.
            var boundary = server.ContentType.Substring("multipart/form-data; boundary=".Length);
            var head = "--B\r\nContent-Disposition: form-data; name=\"id\"\r\n\r\nu/1\r\n--B\r\nContent-Disposition: form-data; name=\"n\"" +
                "\r\n\r\né\r\n--B\r\nContent-Disposition: form-data; name=\"f\"; filename=\"page.pdf\"\r\nContent-Type: application/pdf\r\n\r\n";
            // The é is UTF-8 encoded and the file bytes, 0 and 255 included, go out unchanged; the
            // body ends with the closing boundary.
            var body = Encoding.UTF8.GetBytes(head.Replace("B", boundary)).Concat(content)
                .Concat(Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n")).ToArray();
            Assert.Equal(body, server.Body);
            // The declared ContentLength64 must equal the bytes actually received.
            Assert.Equal(body.Length, server.Length);
        }
    }

    [Fact]
    public void Naps2ProfilesAreTheDisplayNamesInItsProfilesFile()
    {
        // The middle profile has no DisplayName and is left out; the others keep their order,
        // "B/C" keeps its slash, and the urn:x namespace does not stop the names from being read.
        File.WriteAllText(ProfilesFile, "<ArrayOfScanProfile xmlns=\"urn:x\"><ScanProfile><DisplayName>A</DisplayName>" +
            "</ScanProfile><ScanProfile /><ScanProfile><DisplayName>B/C</DisplayName></ScanProfile></ArrayOfScanProfile>");
        Assert.Equal(new[] { "A", "B/C" }, new Naps2Interop().ProfileNames);
        File.Delete(ProfilesFile);
        // A missing profiles file gives an empty list, not an exception.
        Assert.Empty(new Naps2Interop().ProfileNames);
    }

    [Theory]
    [InlineData("Office-Feeder", null, new[] { "scan.1.jpg", "scan.2.jpg" }, null)]
    [InlineData("Flatbed", null, new[] { "scan.jpg" }, null)]
    [InlineData("Nope", null, new string[0], "Profile not found: Nope")]
    [InlineData("Flatbed", "/nowhere/NAPS2.Console.exe", new string[0], "NAPS2 console not found: /nowhere/NAPS2.Console.exe")]
    public void Naps2ScanGivesThePagesOrTheError(string profile, string console, string[] pages, string error)
    {
        // A null console keeps the path that came from the registry.
        Naps2PathHelper.DefaultConsoleExePath = console ?? Naps2PathHelper.DefaultConsoleExePath;
        var result = new Naps2Interop().Scan(profile);
        Assert.Equal(error == null, result.Success);
        Assert.Equal(error, result.Error);
        Assert.Equal(pages, result.ImageFiles.Select(f => f.Name));
        // All pages are expected in one folder, which is removed together with them.
        if (pages.Length > 0)
            Directory.Delete(result.ImageFiles[0].DirectoryName, true);
    }

    [Theory]
    [InlineData("NAPS2/Office/Feeder", "NAPS2", "Office/Feeder", true)]
    [InlineData("NAPS2/", "NAPS2", "", true)]
    [InlineData("naps2/Feeder", "naps2", "Feeder", false)]
    [InlineData("WIA-1", null, null, false)]
    public void DriverIdIsSplitAtTheFirstSlash(string deviceId, string driver, string profile, bool simulated)
    {
        // GetDriverId returns true whenever there is a slash, splitting at the first one, even for
        // an empty profile or a lowercase driver, but TryFind finds only the exact NAPS2 prefix.
        Assert.Equal(driver != null, WIASimulationHelper.GetDriverId(deviceId, out var driverId, out var profileName));
        Assert.Equal(new[] { driver, profile }, new[] { driverId, profileName });
        Assert.Equal(simulated, WIASimulationHelper.TryFind(deviceId) != null);
    }

    private string ProfilesFile => Path.Combine(_config, "NAPS2", "profiles.xml");

    /// <summary>
    /// Saves whatever is there at call time before writing, then rereads both config objects so the
    /// dispatcher uses the new value; the constructor calls it once per name, so the original is
    /// what gets saved.
    /// </summary>
    private void SetRegistry(string name, string value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(ClientSetupRegConfig.KeyPath))
        {
            _saved[name] = key.GetValue(name);
            key.SetValue(name, value);
        }
        ClientSetupRegConfig.Instance.ReadConfig();
        Detector.UpdateConfigFromRegistry();
    }

    /// <summary>A command as the server hands it to the dispatcher; a throw becomes the error reply.</summary>
    private static JObject Send(string command, string json, Version protocol = null)
    {
        try
        {
            // An exception becomes a ResponseErrorMessage with the same errorMessage field the
            // tests read from other failed replies.
            return Dispatch(command + " " + json, protocol);
        }
        catch (Exception e)
        {
            return JObject.FromObject(new ResponseErrorMessage(e.Message));
        }
    }

    /// <summary>A stand-in built in the tests' configuration (bin/<configuration>/net48).</summary>
    private static string Stub(string project, string exe) =>
        Path.Combine(Root, "stubs", project, "bin", Configuration, "net48", exe);

    /// <summary>The DMS server stand-in on a free port with its own data folder.</summary>
    private sealed class DmsServer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Passed to the script as --data; uploads land here, and Dispose deletes the folder.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Url;

        public DmsServer()
        {
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Root}/stubs/DmsServer/dms_server.py\" --port {port} --data \"{Data}\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine(); // printed once it listens
        }

        public void Dispose()
        {
            // Killed and waited for before the data folder is deleted, so the process has let go
            // of its files.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>An upload page answering every request with the same text; keeps the last request.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url = $"http://127.0.0.1:{FreePort()}/";
        public string RawUrl, ContentType;
        public long Length;
        public byte[] Body;

        public Loopback(string answer)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Answers requests one after another on a pool thread; GetContext throws once Dispose
            // closes the listener, which ends the loop.
            Task.Run(() =>
            {
                for (var context = _listener.GetContext(); ; context = _listener.GetContext())
                {
                    // The whole request body is read before answering, so the client gets the
                    // answer only after its upload.
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    (RawUrl, ContentType, Length, Body) = (context.Request.RawUrl, context.Request.ContentType, context.Request.ContentLength64, body.ToArray());
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response completes it, so the client's call returns with the
                    // answer.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
