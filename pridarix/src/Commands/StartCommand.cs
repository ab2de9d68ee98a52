using Belmeto.CommandLine;

namespace pridarix.Commands
{
    [CommandLineManager(ApplicationName = "Start CS server")]
    [CommandLineVerb("start")]
    public class StartCommand
    {
        [CommandLineAutorunMethod]
        private void Run()
        {
            // Returns when another process requests a close.
            Invoker.Start();
        }
    }
}
