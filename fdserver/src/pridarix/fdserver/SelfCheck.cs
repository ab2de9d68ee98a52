using System;
using System.Linq;

namespace pridarix.fdserver
{
    public class SelfCheck
    {
        public static Func<Type>[] Execute()
        {
            // Each lambda names one type from a bundled assembly. The entries from pridarix.SelfCheck
            // follow these five.
            return new Func<Type>[]
                {
                    () => typeof(Belmeto.Configuration.Registry.RegConfigManager), // Belmeto
                    () => typeof(Belmeto.CommandLine.CommandLineParser), // Belmeto.CommandLine
                    () => typeof(Dms.Common.CSProtocol.WS.WSException), // Dms.Common
                    () => typeof(log4net.LogManager),
                    () => typeof(Newtonsoft.Json.JsonConvert)
                }
                .Concat(pridarix.SelfCheck.Execute())
                .ToArray();
        }
    }
}
