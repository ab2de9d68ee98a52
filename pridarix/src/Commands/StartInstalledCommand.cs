/*
 * Starts the server the way the autorun entry would. After showing the install state it reads the
 * entry and throws CsException when the entry is blank. Otherwise it launches the entry's
 * executable with its arguments and does not wait for it.
 */
using System.Diagnostics;
using System.Linq;
using log4net;
using pridarix.Setup;
using Belmeto.CommandLine;

namespace pridarix.Commands
{
    [CommandLineManager(ApplicationName = "Start installed CS server")]
    [CommandLineVerb("startinstalled")]
    public class StartInstalledCommand
    {
        private static readonly ILog Log = LogManager.GetLogger("StartInstalledCommand");

        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.DisplayInstallState(true, "startinstalled");
            var entry = InstallHelper.GetEntryValue();
            if (string.IsNullOrWhiteSpace(entry))
                throw new CsException("CS server is not installed!");

            // The autorun entry is a command line: the (quoted) executable, then its arguments.
            var parts = CommandLineParser.Split(entry);
            // An argument that contains a space is wrapped in quotes again, so the new process
            // sees it as one argument: a b gives "a b".
            var arguments = string.Join(" ", parts.Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            Log.Debug($"Start {parts[0]} {arguments}");
            Process.Start(new ProcessStartInfo(parts[0], arguments) { UseShellExecute = false });
        }
    }
}
