/*
 * Removes the autorun entry, shows the resulting install state, then asks every running instance
 * to close and waits until they have.
 */
using pridarix.Setup;
using Belmeto.CommandLine;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Uninstall autorun entry and stop")]
    [CommandLineVerb("uninstallandstop")]
    public class UninstallAndStopCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.Uninstall();
            InstallHelper.DisplayInstallState(false, "after");
            Invoker.CloseInstances();
        }
    }
}
