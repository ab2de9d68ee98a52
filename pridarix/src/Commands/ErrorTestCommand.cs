/*
 * Hidden "error" verb whose autorun method throws a test exception and catches it at once, so a
 * run writes only a debug entry and an error entry holding the exception; nothing is rethrown.
 */
using log4net;
using Belmeto.CommandLine;
namespace pridarix.Commands
{
    [CommandLineManager(Hidden = true, ApplicationName = "Error test")]
    [CommandLineVerb("error")]
    public class ErrorTestCommand
    {
        private static readonly ILog Log = LogManager.GetLogger("ErrorTestCommand");

        [CommandLineAutorunMethod]
        private void Run()
        {
            Log.Debug("exception test");
            try
            {
                throw new System.Exception("Test exception");
            }
            catch (System.Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
