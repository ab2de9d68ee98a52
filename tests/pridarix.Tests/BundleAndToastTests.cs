/*
 * Tests that run the built fdserver.exe under mono in the program folder or in a copy of it, and
 * then check the exit code and the combined standard output and error. One test passes a
 * toast-activation argument and checks both the printed line and the shortcut file the program
 * writes. The other copies the folder without the libraries named as compressed resources in the
 * Costura loader source, and without .pdb files, then checks that a run still reports loading
 * those assemblies.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace pridarix.Tests
{
    /// <summary>
    /// Runs the built fdserver.exe in a child process, as Windows would start it.
    /// </summary>
    public class BundleAndToastTests
    {
        private static (int ExitCode, string Output) Run(string folder, string arguments)
        {
            var start = new ProcessStartInfo("mono", "fdserver.exe " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The child runs without the X display variable.
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can fill and block the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // If the child has not exited within 30 s, the test fails instead of waiting
                // forever.
                Assert.True(process.WaitForExit(30000));
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void ToastActivationIsHandledAndTheProcessEnds()
        {
            var shortcut = Path.Combine(TestSupport.ProgramFolder, "DMS One (Client Suite).lnk"); // Programs is "" here
            // The shortcut is deleted first, so the later read proves that this run wrote it.
            File.Delete(shortcut);
            var result = Run(TestSupport.ProgramFolder, "-ToastActivated traytest");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("ToastActivated: traytest / ZaldaTor.DMSOne.ClientSuite", result.Output);
            // The shortcut file lists its target as a "TargetPath=" line, and the target must be
            // fdserver.exe in the program folder.
            Assert.Contains("TargetPath=" + Path.Combine(TestSupport.ProgramFolder, "fdserver.exe"), File.ReadAllLines(shortcut));
        }

        [Fact]
        public void BundledProgramLoadsItsLibrariesFromItsResources()
        {
            var loader = File.ReadAllText(Path.Combine(TestSupport.ProgramFolder, "..", "..", "..", "src", "Costura", "AssemblyLoader.cs"));
            var folder = Path.Combine(Path.GetTempPath(), "pridarix-bundle-test");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(TestSupport.ProgramFolder))
            {
                var name = Path.GetFileName(file);
                // A file counts as embedded when the loader source names its lowercased resource,
                // such as "costura.zxing.dll.compressed".
                var embedded = loader.Contains($"\"costura.{name.ToLowerInvariant()}.compressed\"");
                if (!embedded && !name.EndsWith(".pdb"))
                    File.Copy(file, Path.Combine(folder, name));
            }
            // This guard makes sure the test actually removed pridarix.dll, so that a successful
            // run has to load it from resources.
            Assert.False(File.Exists(Path.Combine(folder, "pridarix.dll")));

            var result = Run(folder, "buildcheck");

            Assert.Equal(0, result.ExitCode);
            // The trailing comma matches the start of a full assembly name such as "pridarix,
            // Version=…", so "pridarix.Tests" would not count.
            foreach (var assembly in new[] { "pridarix,", "Belmeto,", "Dms.Common,", "log4net,", "zxing," })
                Assert.Contains(assembly, result.Output);
        }
    }
}
