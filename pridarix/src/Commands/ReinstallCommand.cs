/*
 * Hidden "reinstall" verb that calls InstallHelper.Uninstall before InstallHelper.Install with the
 * entry assembly and "start", then displays the install state labelled "after"; unlike "install",
 * it begins with the uninstall call.
 */
using pridarix.Setup;
using Belmeto.CommandLine;
using Belmeto.Configuration.Application;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Reinstall autorun entry")]
    [CommandLineVerb("reinstall")]
    public class ReinstallCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.Uninstall();
            InstallHelper.Install(AssemblyHelper.EntryAssembly, "start");
            InstallHelper.DisplayInstallState(false, "after");
        }
    }
}
