using Belmeto.CommandLine;
using Belmeto.Toast.Notification;

namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Toast test")]
    [CommandLineVerb("traytest")]
    public class TrayTestCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            // A click on the toast starts the program with -ToastActivated and these arguments.
            new NToastBuilder(NToastLogo.PRIDARIX, "PRIDARIX toast test")
                .AddLaunchArgs("traytest")
                .Show();
        }
    }
}
