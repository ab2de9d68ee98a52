/*
 * Hidden "reinstallandstop" verb that runs the same uninstall, install with the entry assembly and
 * "start", and "after" state display as the "reinstall" verb, then calls Invoker.CloseInstances as
 * its last step.
 */
using Belmeto.CommandLine;
using Belmeto.Configuration.Application;
using pridarix.Setup;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Reinstall autorun entry using current executable")]
    [CommandLineVerb("reinstallandstop")]
    public class ReinstallAndStopCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.Uninstall();
            InstallHelper.Install(AssemblyHelper.EntryAssembly, "start");
            InstallHelper.DisplayInstallState(false, "after");
            Invoker.CloseInstances();

        }
    }
}
