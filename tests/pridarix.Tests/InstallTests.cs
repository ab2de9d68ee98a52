/*
 * Tests the verbs that write, read and remove a per-user registry Run value naming this executable
 * followed by start. Each test sets the value it needs with SetEntry, then calls Run with a verb
 * or the InstallHelper methods, and reads the outcome with GetEntryValue or InstallState. The
 * constructor records the value found beforehand and points AssemblyHelper.EntryAssembly at the
 * server assembly; Dispose writes that value back and clears the entry assembly. The At class lets
 * Install and InstallState see any path without a real file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Belmeto.Configuration.Application;
using Microsoft.Win32;
using pridarix.Setup;
using Xunit;
using static pridarix.Setup.InstallHelper;
using static pridarix.Tests.CommandTests;

namespace pridarix.Tests
{
    // Each test puts back the Run value it found.
    public class InstallTests : IDisposable
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", Name = "DMS One Client Suite";
        /// <summary>
        /// Read while the instance is built, before any test touches the value; null when there was
        /// none, so Dispose then deletes the value again.
        /// </summary>
        private readonly string _saved = GetEntryValue();
        private readonly Assembly _exe = typeof(pridarix.fdserver.SelfCheck).Assembly;

        /// <summary>
        /// Install and the verbs take the executable from here, which is why the expected entry is
        /// built from _exe.Location.
        /// </summary>
        public InstallTests() => AssemblyHelper.EntryAssembly = _exe;

        public void Dispose()
        {
            SetEntry(_saved);
            AssemblyHelper.EntryAssembly = null;
        }

        /// <summary>
        /// Writes the value, or with null deletes it, passing false so a missing value does not
        /// throw; if that leaves Run with no values and no subkeys, the key itself is deleted once
        /// the using block has closed it.
        /// </summary>
        private static void SetEntry(string value)
        {
            // CreateSubKey opens or creates the key, so writing works where Run does not exist
            // yet.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (value != null)
                {
                    key.SetValue(Name, value);
                    return;
                }
                key.DeleteValue(Name, false);
                if (key.ValueCount > 0 || key.SubKeyCount > 0)
                    return;
            }
            // An empty Run key goes too, as in a fresh Mono registry.
            Registry.CurrentUser.DeleteSubKey(RunKey, false);
        }

        private class At : Assembly
        {
            /// <summary>
            /// Carries only a path, so Install and InstallState can be given locations with no file
            /// behind them, such as one holding a space.
            /// </summary>
            public At(string location) => Location = location;
            public override string Location { get; }
        }

        [Fact]
        public void InstallRegistersThisExecutableWithStart()
        {
            SetEntry(null);
            Assert.True(Run("install"));
            Assert.Equal(_exe.Location + " start", GetEntryValue());
        }

        [Fact]
        public void UninstallRemovesTheEntry()
        {
            SetEntry("/x/fdserver.exe start");
            Assert.True(Run("uninstall"));
            Assert.Null(GetEntryValue());
        }

        [Fact]
        public void ReinstallPointsAnEntryFromElsewhereHere()
        {
            SetEntry("\"/else where/fdserver.exe\" start");
            // An entry naming another executable counts as Invalid, not NotInstalled, and
            // reinstall then replaces it with this one.
            Assert.Equal(State.Invalid, InstallState(_exe));
            Assert.True(Run("reinstall"));
            Assert.Equal(State.Installed, InstallState(_exe));
        }

        [Fact]
        public void StartInstalledRunsTheEntry()
        {
            // The folder name holds a space, so the run shows that a quoted script path in the
            // entry reaches /bin/sh as one argument.
            var script = Path.Combine(Path.GetTempPath(), "pv run", "run.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // The script writes its first two arguments to <script>.out; with the entry below that
            // gives "start|a b", proving the quoted "a b" stayed one argument.
            File.WriteAllText(script, "echo \"$1|$2\" > \"$0.out\"\n");
            // A file left over from an earlier run would end the wait below at once.
            File.Delete(script + ".out");
            SetEntry($"\"/bin/sh\" \"{script}\" start \"a b\"");
            Assert.True(Run("startinstalled"));
            // Polls for up to about ten seconds, since the started process runs on its own.
            for (var i = 0; i < 100 && !File.Exists(script + ".out"); i++)
                Thread.Sleep(100);
            Assert.Equal("start|a b\n", File.ReadAllText(script + ".out"));
        }

        [Theory]
        [InlineData("uninstallandstop", false)]
        [InlineData("reinstallandstop", true)]
        public void AndStopVerbsAlsoEndARunningStart(string verb, bool installed)
        {
            var start = new ProcessStartInfo("mono", "fdserver.exe start")
                { WorkingDirectory = TestSupport.ProgramFolder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var server = Process.Start(start))
            {
                string line, output = "";
                // Reads the server's output until a line contains "Listening on"; the lines before
                // it become the assertion message if the output ends first.
                while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("Listening on"))
                    output += line + "\n";
                Assert.True(line != null, output);
                // Waits up to about ten seconds for ProcessManager to see the server as running,
                // so the verb has something to stop.
                using (var pm = new pridarix.Server.ProcessManager())
                    for (var i = 0; i < 100 && !pm.IsRunning(); i++)
                        Thread.Sleep(100); // the detector takes its lock after the server listens
                try
                {
                    Assert.True(Run(verb));
                    Assert.True(server.WaitForExit(10000));
                }
                finally
                {
                    // Ends the server if the verb did not, so a failed assertion leaves no process
                    // behind.
                    if (!server.HasExited)
                        server.Kill();
                }
            }
            // uninstallandstop leaves no entry behind, reinstallandstop leaves one.
            Assert.Equal(installed, GetEntryValue() != null);
        }

        [Fact]
        public void StartInstalledWithoutEntryIsACsException()
        {
            SetEntry(null);
            Assert.Throws<CsException>(() => Run("startinstalled"));
        }

        [Theory]
        [InlineData("/opt/a b/fdserver.exe", "\"/opt/a b/fdserver.exe\" start")]
        [InlineData("/opt/ab/fdserver.exe", "/opt/ab/fdserver.exe start")]
        public void InstallQuotesAPathWithASpace(string location, string entry)
        {
            // A path with a space is quoted in the entry, one without is written bare.
            Install(new At(location), "start");
            Assert.Equal(entry, GetEntryValue());
        }

        [Fact]
        public void InstallStateTellsMissingMatchingAndOther()
        {
            var exe = new At("/opt/a b/fdserver.exe");
            SetEntry(null);
            Assert.Equal(State.NotInstalled, InstallState(exe));
            // A matching quoted path with extra arguments after start still counts as Installed,
            // while another executable checked against the same value is Invalid.
            SetEntry("\"/opt/a b/fdserver.exe\" start -x");
            Assert.Equal(State.Installed, InstallState(exe));
            Assert.Equal(State.Invalid, InstallState(new At("/opt/a b/other.exe")));
        }
    }
}
