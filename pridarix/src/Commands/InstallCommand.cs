/*
 * Hidden "install" verb that calls InstallHelper.Install with the entry assembly and the argument
 * "start", then displays the install state labelled "after"; no uninstall call comes first.
 */
using pridarix.Setup;
using Belmeto.CommandLine;
using Belmeto.Configuration.Application;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Install autorun entry")]
    [CommandLineVerb("install")]
    public class InstallCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            InstallHelper.Install(AssemblyHelper.EntryAssembly, "start");
            InstallHelper.DisplayInstallState(false, "after");
        }
    }
}
