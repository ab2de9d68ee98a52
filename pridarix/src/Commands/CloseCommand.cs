/*
 * Registers the verb "stop", plus a hidden alias "close", whose autorun method writes the matched
 * verb to the debug log and then calls Invoker.CloseInstances.
 */
using log4net;
using Belmeto.CommandLine;

namespace pridarix.Commands
{
    [CommandLineManager(ApplicationName = "Close running instance")]
    [CommandLineVerb("stop")]
    [CommandLineVerb("close", Hidden = true)]
    public class CloseCommand
    {
        private static readonly ILog Log = LogManager.GetLogger("CloseCommand");
        /// <summary>
        /// Read only by the debug log line in Run.
        /// </summary>
        [CommandLineVerbIdentifier]
        public CommandLineVerbAttribute ActualVerb { get; set; }

        [CommandLineAutorunMethod]
        private void Run()
        {
            Log.Debug(string.Format("Verb: {0}, Close...", ActualVerb));
            Invoker.CloseInstances();
        }
    }
}
