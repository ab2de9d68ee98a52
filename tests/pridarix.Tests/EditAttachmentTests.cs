/*
 * Tests the document edit cycle and its parts. Dms is a loopback HTTP listener that serves
 * documents with PRIDARIX headers and accepts uploads. A WebSocket client sends EditAttachment to
 * ServerInfo, which passes commands to ServiceDispatcher. The download is saved in the doc work
 * folder and tracked in a FileList. Deleting its lock file sends the changed content back by POST
 * with headers from the download, then pushes RefreshGrid. Other tests cover Detector locking,
 * concurrent FileList use, MetaData surviving a rename, Office.File lock timing, and
 * DownloadFromServer rejecting bad headers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belmeto.Configuration.Application;
using Dms.Common.CSProtocol.WS.Driver;
using pridarix.Common;
using pridarix.Server;
using pridarix.Server.WS.Services;
using pridarix.Services;
using Xunit;
using static pridarix.Tests.TestSupport;

namespace pridarix.Tests
{
    public class EditAttachmentTests
    {
        [Fact]
        public async Task EditedAttachmentIsPutBackAndGridRefreshed()
        {
            // A unique name keeps this run's work file apart from earlier runs in the shared doc
            // work folder.
            var name = "edit-" + Guid.NewGuid().ToString("N") + ".docx";
            string putBody = null;
            NameValueCollection putHeaders = null;
            // A POST is the upload: the handler saves its headers and body and replies with text
            // containing *SUCCESS*. Any other request gets the document headers and the body
            // "original", with the upload URL pointing to /put on the same listener.
            using (var dms = new Dms(ctx =>
            {
                if (ctx.Request.HttpMethod == "POST")
                {
                    putHeaders = new NameValueCollection(ctx.Request.Headers);
                    // Latin-1 turns every byte into one char, so the body can be searched as text.
                    putBody = new StreamReader(ctx.Request.InputStream, Encoding.GetEncoding("iso-8859-1")).ReadToEnd();
                    return Encoding.ASCII.GetBytes("stored *SUCCESS*");
                }
                ServeDocument(ctx, name, Path.GetFileNameWithoutExtension(name), $"{ctx.Request.Url.GetLeftPart(UriPartial.Authority)}/put");
                return Encoding.ASCII.GetBytes("original");
            }))
            using (var server = new ServerInfo(FreePort(), new ServiceDispatcher().OnCommandReceived))
            using (var ws = new ClientWebSocket())
            {
                // ServerInfo listens on a free port and passes each received command to
                // ServiceDispatcher.
                server.Start();
                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/"), CancellationToken.None);
                // The JSON gives the document URL on the listener, szid 7, uid 42 and a grid name.
                // These come back as upload headers and in the push message.
                Send(ws, $"EditAttachment {{\"url\":\"{dms.Url}doc\",\"szid\":7,\"uid\":42,\"gridName\":\"docs\"}}");
                var path = Global.XOptions.MakeDocFileName(name);
                try
                {
                    // The first reply must report success and give the path from MakeDocFileName
                    // as a JSON string.
                    Assert.Contains($"\"fileName\":{Newtonsoft.Json.JsonConvert.ToString(path)},\"success\":true", Receive(ws));
                    // Office opens it (the opening fails on this host and is only logged), changes it
                    // and deletes its lock file.
                    var list = new FileList();
                    list.Add(path);
                    // Appending text changes the file, so the upload differs from the download.
                    // OnFileDeleted with the lock file name then ends the edit.
                    System.IO.File.AppendAllText(path, " changed");
                    Analyzer.OnFileDeleted(list, list[0].File.LockFileName);

                    // Afterwards the entry has left the list and the local file is gone. The
                    // upload carries the changed text, with headers repeating name, ref, document,
                    // uid and szid.
                    Assert.Empty(list);
                    Assert.False(System.IO.File.Exists(path));
                    Assert.Contains("original changed", putBody);
                    Assert.Equal(new[] { name, Path.GetFileNameWithoutExtension(name), name, "42", "7" }, Array.ConvertAll(
                        new[] { "PRIDARIX-name", "PRIDARIX-ref", "PRIDARIX-document", "PRIDARIX-uid", "PRIDARIX-szid" }, k => putHeaders[k]));
                    // The second WebSocket message pushes a refresh of the grid named in the
                    // request.
                    Assert.Equal("{\"push\":\"RefreshGrid\",\"gridClass\":\"docs\"}", Receive(ws));
                }
                finally
                {
                    System.IO.File.Delete(path);
                }
            }
        }

        [Fact]
        public void SecondDetectorReadsNoWorkFileBeforeItHoldsTheLock()
        {
            AssemblyHelper.EntryAssembly ??= typeof(Invoker).Assembly; // the Detector logs its version
            // Another process holds the detector's lock, so HandleLoop must throw. FileList stays
            // null, which shows no work files were read before the lock check.
            using (LockInAnotherProcess("dmsone.pridarix.server.detector"))
            using (var detector = new Detector())
            {
                Assert.Equal("Detector already running! G", Assert.Throws<CsException>(() => detector.HandleLoop()).Message);
                Assert.Null(detector.FileList);
            }
        }

        [Fact]
        public void WatcherChangesWhileTheLoopScansTheList()
        {
            var list = new FileList();
            // The task adds 1000 files and removes each even-numbered one while this thread keeps
            // calling DetectUnlockedFiles. The final count, 1000 minus 500, must survive the
            // concurrent scans.
            var watcher = Task.Run(() =>
            {
                for (var i = 0; i < 1000; i++)
                {
                    var name = Path.Combine(Global.XOptions.DocWorkFolder, "none", i + ".docx"); // Office's opening fails
                    list.Add(name);
                    if (i % 2 == 0)
                        list.Remove(list.Find(name));
                }
            });
            while (!watcher.IsCompleted)
            {
                list.DetectUnlockedFiles();
                Thread.Sleep(1);
            }
            // Wait rethrows any exception from the task, so a failure inside Add or Remove fails
            // the test.
            watcher.Wait();
            Assert.Equal(500, list.Count);
        }

        [Fact]
        public void MetaDataFollowsTheFileWhenRenamed()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "meta-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Only the putback header is expected to survive MetaDataList.Create; the single
                // entry read back shows the version and other headers are dropped.
                var headers = new WebHeaderCollection { { "PRIDARIX-putbackurl", "http://h/p?id=a:b" }, { "pridarix-version", "1.1" }, { "Other", "x" } };
                var tmp = Path.Combine(dir, "a.docx.tmp");
                System.IO.File.WriteAllText(tmp, "body");
                MetaData.Write(tmp, MetaDataList.Create(headers));
                var final = Path.Combine(dir, "a.docx");
                // Metadata written for the .tmp file must still be found after the file is
                // renamed.
                System.IO.File.Move(tmp, final);

                Assert.True(MetaData.Exist(final));
                var read = MetaData.Read(final);
                Assert.Single(read);
                Assert.Equal("http://h/p?id=a:b", read["PRIDARIX-putbackurl"]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("a.docx", true)]
        [InlineData("B.XLSX", true)]
        [InlineData("~$a.docx", false)]
        [InlineData("a.docx.tmp", false)]
        public void OfficeFileNames(string name, bool isOffice)
        {
            // Upper-case extensions still count as office files. Names starting with ~$ are lock
            // files, and neither those nor .tmp names count as office files.
            Assert.Equal(isOffice, Office.File.IsOfficeFile(name));
            Assert.Equal(!isOffice && name.StartsWith("~$"), Office.File.IsLockFile(name));
        }

        [Fact]
        public void NeverLockedDocumentIsUnlockableAfterTheWait()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lock-" + Guid.NewGuid().ToString("N"))).FullName;
            // UnlockableAfter is static, so it is saved and restored in finally. The 300 ms wait
            // is shortened, and the 400 ms sleep outlasts it.
            var saved = Office.File.UnlockableAfter;
            Office.File.UnlockableAfter = TimeSpan.FromMilliseconds(300);
            try
            {
                Office.File never = new Office.File(Path.Combine(dir, "n.docx")), locked = new Office.File(Path.Combine(dir, "l.docx"));
                // The lock file name is the document's file name with ~$ in front, in the same
                // folder.
                Assert.Equal(Path.Combine(dir, "~$l.docx"), locked.LockFileName);
                System.IO.File.WriteAllText(never.FileName, "");
                never.Run();
                locked.Run();
                // locked gets a lock file after Run; never gets none.
                System.IO.File.WriteAllText(locked.LockFileName, "");
                Assert.True(locked.IsLocked);
                // Right after Run neither file is unlockable: never still has to wait out
                // UnlockableAfter, and locked has a lock file.
                Assert.False(never.IsUnlockable());
                Assert.False(locked.IsUnlockable());
                System.IO.File.Delete(locked.LockFileName);
                Thread.Sleep(400);
                // After the wait, never becomes unlockable. locked stays not unlockable even
                // though its lock file is gone, so having been locked changes the result.
                Assert.True(never.IsUnlockable());
                Assert.False(locked.IsUnlockable());
                // DeleteThroughUnlockable returns true and removes the document from disk.
                Assert.True(never.DeleteThroughUnlockable());
                Assert.False(System.IO.File.Exists(never.FileName));
            }
            finally
            {
                Office.File.UnlockableAfter = saved;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The first three cases send three spellings of the error header and expect the same
        /// message. Without an error header, a missing name, a missing ref, or a ref containing a
        /// path separator each gives its own message.
        /// </summary>
        [Theory]
        [InlineData("\"Nincs ilyen\"", "n", "x", "Nincs ilyen")]
        [InlineData("Ik5pbmNzIGlseWVuIg==", "n", "x", "Nincs ilyen")]
        [InlineData("Nincs ilyen", "n", "x", "Nincs ilyen")]
        [InlineData(null, null, "x", "Name header not found or empty!")]
        [InlineData(null, "n", null, "Ref header not found or empty!")]
        [InlineData(null, "n", "sub/x", "Invalid Ref header!")]
        public void DownloadRejectsBadHeaders(string error, string name, string reference, string message)
        {
            // The suffix marks this case's file names, so the final check finds leftovers from
            // this run only.
            var suffix = Guid.NewGuid().ToString("N");
            using (var dms = new Dms(ctx =>
            {
                if (error != null)
                    ctx.Response.Headers.Add("pridarix-errormessage", error);
                ServeDocument(ctx, name == null ? null : name + suffix + ".docx", reference == null ? null : reference + suffix, "http://127.0.0.1/put");
                return new byte[0];
            }))
            {
                // Each case must throw before any file with the suffix is left in the work folder.
                var e = Assert.Throws<CsException>(() => new DownloadFromServer(7, 42).GetFile(dms.Url + "doc"));
                Assert.Equal(message, e.Message);
                Assert.Empty(Directory.GetFiles(Global.XOptions.DocWorkFolder, "*" + suffix + "*", SearchOption.AllDirectories));
            }
        }

        /// <summary>
        /// Null values are skipped, so a test can leave a header out to check how its absence is
        /// handled.
        /// </summary>
        private static void ServeDocument(HttpListenerContext ctx, string name, string reference, string putBack)
        {
            var headers = new Dictionary<string, string>
            {
                ["pridarix-version"] = "1.1", ["PRIDARIX-name"] = name, ["PRIDARIX-ref"] = reference,
                ["PRIDARIX-document"] = name, ["PRIDARIX-putbackurl"] = putBack
            };
            foreach (var h in headers)
                if (h.Value != null)
                    ctx.Response.Headers.Add(h.Key, h.Value);
        }

        /// <summary>
        /// The DMS server on a loopback port: each request gets the handler's headers and body.
        /// </summary>
        internal class Dms : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Dms(Func<HttpListenerContext, byte[]> handler)
            {
                // FreePort supplies the port, and the URL ends with a slash as HttpListener
                // prefixes require.
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(() =>
                {
                    // A background task serves requests one at a time, blocking in GetContext
                    // until Dispose closes the listener.
                    while (_listener.IsListening)
                    {
                        var ctx = _listener.GetContext();
                        // The handler runs before the body is written, so any headers it adds are
                        // set before output starts.
                        var body = handler(ctx);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public string Url { get; }

            /// <summary>
            /// Closing the listener ends the serving loop.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
