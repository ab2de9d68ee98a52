// Stand-in for the product's installer: writes the setup values that pridarix reads
// (ClientSetupRegConfig) into HKCU Software\ValbeNo\ClientSuite, all REG_SZ. Under Mono they land
// in ~/.mono/registry/CurrentUser/software/valbeno/clientsuite/values.xml.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Installer
{
    internal static class Program
    {
        private const string KeyName = @"Software\ValbeNo\ClientSuite";

        private const string Usage =
            "usage: Installer.exe [--server URL] [--twainscan PATH] [--twainscan-version V] [--naps2 PATH]\n" +
            "                     [--naps2-args ARGS] [--version V]\n" +
            "Writes HKCU " + KeyName + " (defaults: server http://127.0.0.1:8090/, TwainScan version 2.0,\n" +
            "version 1.0.0; values not given are written empty; ProxyAddress is always empty).";

        private static int Main(string[] args)
        {
            var values = new Dictionary<string, string>
            {
                ["ServerLinkAddress"] = "http://127.0.0.1:8090/",
                ["Version"] = "1.0.0",
                ["ProxyAddress"] = "",
                ["TwainScan"] = "",
                ["TwainScanVersion"] = "2.0",
                ["Naps2ConsoleExePath"] = "",
                ["Naps2Arguments"] = "",
            };
            var options = new Dictionary<string, string>
            {
                ["--server"] = "ServerLinkAddress",
                ["--version"] = "Version",
                ["--twainscan"] = "TwainScan",
                ["--twainscan-version"] = "TwainScanVersion",
                ["--naps2"] = "Naps2ConsoleExePath",
                ["--naps2-args"] = "Naps2Arguments",
            };
            for (int i = 0; i < args.Length; i++)
            {
                if (!options.TryGetValue(args[i], out string name) || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                values[name] = args[++i];
            }

            using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                Console.WriteLine(@"HKCU\" + KeyName);
                foreach (var pair in values)
                {
                    key.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                    Console.WriteLine($"  {pair.Key} = \"{pair.Value}\"");
                }
            }
            return 0;
        }
    }
}
