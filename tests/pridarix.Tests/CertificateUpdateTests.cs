using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Belmeto.Configuration.Application;
using Dms.Common.CSProtocol.WS.Driver;
using Dms.Common.Server;
using Newtonsoft.Json.Linq;
using pridarix.Security;
using pridarix.Server.WS.Services;
using pridarix.Utilities;
using Xunit;

namespace pridarix.Tests;

public class CertificateUpdateTests : IDisposable
{
    /// <summary>
    /// Holds this test's PEM, key and PFX files and the fake msiexec, and is removed recursively in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cert-update-" + Guid.NewGuid().ToString("N"));

    public CertificateUpdateTests()
    {
        Directory.CreateDirectory(_dir);
        AssemblyHelper.EntryAssembly = Assembly.Load("fdserver"); // as the program does: version 1.0.0.0
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SelectCertificateTakesTheOnlySigningCertificateAndCachesItByFilter()
    {
        using (var page = new Page())
        {
            string thumbprint;
            using (var signer = new StoreCert(_dir, "nonRepudiation", true))
            {
                Assert.Single(new CertStore(new CertStore.FilterOptions()).Filter()); // else a picker would open
                var reply = page.Send("SelectCertificate {\"autoselect\":true}");
                Assert.Equal(signer.Cert.ExportPemCert(), (string)reply["certificate"]);
                thumbprint = signer.Cert.Thumbprint;
                Assert.Equal(thumbprint, (string)reply["thumbprint"]);
            }
            // The signer has already left the store, so an unchanged request can return the
            // thumbprint only from the answer cached for that filter.
            Assert.Equal(thumbprint, (string)page.Send("SelectCertificate {\"autoselect\":true}")["thumbprint"]);
            // With validOnly the filter differs, so the cached answer is not reused and the
            // certificate in the reply is JSON null.
            Assert.Equal(JTokenType.Null, page.Send("SelectCertificate {\"autoselect\":true,\"validOnly\":true}")["certificate"].Type);
            // 256 matches no X509KeyUsageFlags member, so it is refused; 128 is DigitalSignature
            // and is accepted.
            Assert.Equal("Invalid flags usage!", (string)page.Send("SelectCertificate {\"flags\":256}")["errorMessage"]);
            Assert.True((bool)page.Send("SelectCertificate {\"flags\":128}")["success"]); // digital signature
        }
    }

    [Fact]
    public void UpdateCheckNamesTheNewestInstallerAboveTheRunningVersion()
    {
        // The running version is 1.0.0.0. Versions are compared numerically, so 10.0 beats 9.0.0,
        // although "10.0" sorts before "9.0.0" as text, and 0.9.0 is below the running version.
        using var feed = new Feed("x-0.9.0.msi", "x-10.0.msi", "x-9.0.0.msi");
        using var page = new Page();
        Assert.Equal("x-10.0.msi", (string)page.Send("CSSettings {\"updateCheck\":true}")["exeInfo"]["updateRequest"]["fileName"]);
        feed.Files = new[] { "x-1.0.0.msi" };
        Assert.Equal(JTokenType.Null, page.Send("CSSettings {\"updateCheck\":true}")["exeInfo"]["updateRequest"].Type);
    }

    [Fact]
    public void ExecUpdateInstallsOnlyTheFoundInstaller()
    {
        var msiexec = Path.Combine(_dir, "msiexec");
        // The script writes its arguments to a .tmp file and then renames it to .args, so the poll
        // below never reads a half-written file.
        File.WriteAllText(msiexec, "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        Run("chmod", "+x " + msiexec);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first on PATH makes this msiexec the one that is found.
        Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + path);
        try
        {
            using (new Feed("x-99.0.0.msi"))
            using (var page = new Page())
            {
                // The check has to run first; ExecUpdate then accepts only the installer that this
                // check found.
                page.Send("CSSettings {\"updateCheck\":true}");
                var wrong = page.Send("ExecUpdate {\"fileName\":\"x-98.0.0.msi\",\"msiarguments\":\"/qn\"}");
                Assert.False((bool)wrong["success"]);
                Assert.Contains("x-98.0.0.msi", (string)wrong["errorMessage"]);
                Assert.True((bool)page.Send("ExecUpdate {\"fileName\":\"x-99.0.0.msi\",\"msiarguments\":\"/qn\"}")["success"]);
            }
            // The installer is downloaded to the temp folder with the feed's content, "installer "
            // followed by the name.
            var file = Path.Combine(Path.GetTempPath(), "x-99.0.0.msi");
            Assert.Equal("installer x-99.0.0.msi", File.ReadAllText(file));
            File.Delete(file);
            // msiexec is not waited for, so this polls up to 100 × 100 ms = 10 s for the .args
            // file.
            for (int i = 0; i < 100 && !File.Exists(msiexec + ".args"); i++)
                Thread.Sleep(100);
            // echo ends its output with a newline, which gives "/i <full path> /qn\n".
            Assert.Equal($"/i {file} /qn\n", File.ReadAllText(msiexec + ".args"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void CertStoreRequiresPrivateKeyAndKeyUsageUnlessPredicateReplacesUsage()
    {
        using var signer = new StoreCert(_dir, "nonRepudiation", true);
        using var keyless = new StoreCert(_dir, "nonRepudiation", false);
        using var cipher = new StoreCert(_dir, "keyEncipherment", true);
        // The store may hold other certificates, so every result is narrowed to these three.
        var ours = new[] { signer, keyless, cipher }.Select(c => c.Cert.Thumbprint);
        string[] Filter(CertStore.FilterOptions o, Func<X509Certificate2, bool> p = null) =>
            new CertStore(o).Filter(p).Cast<X509Certificate2>().Select(c => c.Thumbprint).Intersect(ours).ToArray();

        // The default options need a private key and the signing usage, which shuts out the
        // keyless certificate and the keyEncipherment one.
        Assert.Equal(new[] { signer.Cert.Thumbprint }, Filter(new CertStore.FilterOptions()));
        Assert.Equal(new[] { cipher.Cert.Thumbprint }, Filter(new CertStore.FilterOptions { KeyUsageFlags = X509KeyUsageFlags.KeyEncipherment }));
        // Without the key rule, the signer and the keyless certificate pass, and the cipher
        // certificate still fails on usage, giving 2.
        Assert.Equal(2, Filter(new CertStore.FilterOptions { MustHavePrivateKey = false }).Length);
        // A predicate replaces the usage test, so the cipher certificate now passes, the signer is
        // excluded by the predicate and the keyless one by the key rule.
        Assert.Equal(new[] { cipher.Cert.Thumbprint }, Filter(new CertStore.FilterOptions(), c => c.Thumbprint != signer.Cert.Thumbprint));
    }

    [Theory]
    [InlineData(null, X509KeyUsageFlags.None)]
    [InlineData("nonRepudiation,digitalSignature", X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)]
    public void ExtensionsReadKeyUsageAndWritePemAsOpenssl(string keyUsage, X509KeyUsageFlags expected)
    {
        // With a null keyUsage openssl adds no extension, so GetKeyUsage gives None.
        var pem = StoreCert.Make(_dir, keyUsage);
        var cert = new X509Certificate2(pem);
        Assert.Equal(expected, cert.GetKeyUsage());
        // The PEM export must match openssl's file text exactly.
        Assert.Equal(File.ReadAllText(pem), cert.ExportPemCert());
    }

    [Theory]
    [InlineData("1.0.0.0", false)]
    [InlineData("0.99.99", false)]
    [InlineData("1.0.0.1", true)]
    public void FeedEntryCountsOnlyAboveTheRunningVersion(string version, bool newer)
    {
        using (var feed = new Feed($"x-{version}.msi"))
            Assert.Equal(newer, AutoUpdateHelper.Instance.Check(feed.Url).Task.Result != null);
    }

    // The program's WebSocket server with one connection to it, as the DMS page has.
    private sealed class Page : IDisposable
    {
        /// <summary>
        /// Each Page takes its own free port, and every frame it receives goes to a new
        /// ServiceDispatcher.
        /// </summary>
        private readonly ServerInfo _server = new ServerInfo(TestSupport.FreePort(), new ServiceDispatcher().OnCommandReceived);
        private readonly ClientWebSocket _ws = new ClientWebSocket();

        public Page()
        {
            _server.Start();
            _ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port}/"), CancellationToken.None).Wait();
        }

        public JObject Send(string frame)
        {
            TestSupport.Send(_ws, frame);
            // The next frame is taken as the reply, so this works only while nothing else is
            // pushed between a command and its answer.
            return JObject.Parse(TestSupport.Receive(_ws));
        }

        public void Dispose()
        {
            _ws.Dispose();
            _server.Dispose();
        }
    }

    private static void Run(string file, string arguments)
    {
        // The test fails with the command line as its message when the tool exits with anything
        // other than 0.
        using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, $"{file} {arguments}");
        }
    }

    // A new self-signed certificate in the user's personal store, put there as a user does under
    // Mono (openssl, then certmgr); Dispose takes it and its private key out again.
    private sealed class StoreCert : IDisposable
    {
        public X509Certificate2 Cert { get; private set; }

        public StoreCert(string dir, string keyUsage, bool withKey)
        {
            // The loop repeats until the store keeps the private key; each failed attempt removes
            // its certificate first.
            while (true)
            {
                var pem = Make(dir, keyUsage);
                Cert = new X509Certificate2(pem);
                // A keyless certificate is added straight from its PEM, and the openssl key file
                // is left unused.
                if (!withKey)
                {
                    Store(s => s.Add(Cert));
                    return;
                }
                // The PKCS#12 file uses 3DES/SHA-1 encryption and a SHA-1 MAC, with password x,
                // which the certmgr line supplies again.
                Run("openssl", $"pkcs12 -export -in {pem} -inkey {pem}.key -out {pem}.pfx -passout pass:x -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                Run("certmgr", $"-add -c -p x My {pem}.pfx");
                // Mono's store drops a private key whose exponent is shorter than the modulus (a
                // few keys in a hundred): take that one out and make another.
                bool hasKey = false;
                // The lookup is by thumbprint, and [0] throws if the certificate is missing from
                // the store.
                Store(s => hasKey = s.Certificates.Find(X509FindType.FindByThumbprint, Cert.Thumbprint, false)[0].HasPrivateKey);
                if (hasKey)
                    return;
                Dispose();
            }
        }

        public static string Make(string dir, string keyUsage)
        {
            var pem = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pem");
            // Each certificate gets a new 2048-bit RSA key stored unencrypted (-nodes) beside the
            // PEM, valid for 2 days, with keyUsage added only when one is given.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {pem}.key -out {pem} -days 2 -subj /CN=pridarix-test"
                + (keyUsage == null ? "" : " -addext keyUsage=" + keyUsage));
            return pem;
        }

        private static void Store(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // The store is opened read-write because callers both add and remove certificates.
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        public void Dispose()
        {
            Store(s => s.Remove(Cert));
            // Mono keeps the private key apart, named by the SHA-256 of the certificate's signed
            // part (certmgr's "Unique Hash"); a certificate without a key has none to delete.
            var raw = Cert.RawData;
            // In the DER bytes, the signed part starts at offset 4, and raw[6..7] hold its
            // two-byte length. For example, 30 82 03 1A at offsets 4–7 gives 0x31A = 794, so 798
            // bytes are hashed from offset 4, counting the 4 header bytes.
            var name = BitConverter.ToString(SHA256.Create().ComputeHash(raw, 4, (raw[6] << 8 | raw[7]) + 4)).Replace("-", "");
            try
            {
                // Opening the existing container and then Clear with PersistKeyInCsp false deletes
                // it. A missing container, as with a keyless certificate, throws the exception
                // that is ignored here.
                new RSACryptoServiceProvider(new CspParameters { KeyContainerName = name, Flags = CspProviderFlags.UseExistingKey }) { PersistKeyInCsp = false }.Clear();
            }
            catch (CryptographicException)
            {
            }
        }
    }

    // The DMS server's update feed on a loopback HttpListener, made from Files (name-version.msi);
    // an installer's content is "installer name". It is the server address while it lives.
    private sealed class Feed : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _oldUrl = Address.Instance.HelperServerUrl;
        public readonly string Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        /// <summary>
        /// This is read on every feed.json request, so a test can replace it while the feed is
        /// running.
        /// </summary>
        public string[] Files;

        public Feed(params string[] files)
        {
            Files = files;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Address.Instance.HelperServerUrl = Url;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = _listener.GetContext();
                        // The part of the path after "/autoupdate/" is the requested name:
                        // feed.json returns the list, and any other name returns installer
                        // content.
                        var name = context.Request.Url.AbsolutePath.Substring("/autoupdate/".Length);
                        var bytes = Encoding.UTF8.GetBytes(name == "feed.json"
                            ? new JArray(Files.Select(f => new JObject { ["fileName"] = f, ["version"] = f.Substring(2, f.Length - 6) })).ToString()
                            : "installer " + name);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) // the listener was closed
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the serving thread through
            // its catch; the previous server URL is then restored.
            _listener.Close();
            Address.Instance.HelperServerUrl = _oldUrl;
        }
    }
}
