/*
 * Removes the autorun entry and shows the resulting install state; unlike uninstallandstop, it
 * leaves running instances alone.
 */
using pridarix.Setup;
using Belmeto.CommandLine;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Uninstall autorun entry")]
    [CommandLineVerb("uninstall")]
    public class UninstallCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.Uninstall();
            InstallHelper.DisplayInstallState(false, "after");
        }
    }
}
