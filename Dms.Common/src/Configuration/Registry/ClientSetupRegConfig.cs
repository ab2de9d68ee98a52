/*
 * Reads the Client Suite's setup values from the registry when Instance is first used and keeps
 * them as properties; ReadConfig can be called again to refresh them. Every value except
 * HKLMVersion comes from the current user's hive. Each empty or missing value becomes null, and a
 * version string that does not parse also gives null.
 */
using System;
using Belmeto.Configuration.Registry;
using Microsoft.Win32;

namespace Dms.Common.Configuration.Registry
{
    /// <summary>
    /// The Client Suite's setup values, written by its installer under
    /// HKCU\Software\ValbeNo\ClientSuite (HKLM for the all-user version).
    /// </summary>
    public class ClientSetupRegConfig
    {
        public const string KeyPath = @"Software\ValbeNo\ClientSuite";

        private static ClientSetupRegConfig _instance;

        private ClientSetupRegConfig()
        {
            ReadConfig();
        }

        public static ClientSetupRegConfig Instance => _instance ?? (_instance = new ClientSetupRegConfig());

        public string ServerLinkAddress { get; private set; }
        public string ProxyAddress { get; private set; }
        public string TwainScan { get; private set; }
        public string TwainScanVersionString { get; private set; }
        public string Naps2ConsoleExePath { get; private set; }
        public string Naps2Arguments { get; private set; }
        public Version HKCUVersion { get; private set; }
        public Version HKLMVersion { get; private set; }

        public void ReadConfig()
        {
            ServerLinkAddress = Read("ServerLinkAddress");
            ProxyAddress = Read("ProxyAddress");
            TwainScan = Read("TwainScan");
            TwainScanVersionString = Read("TwainScanVersion");
            Naps2ConsoleExePath = Read("Naps2ConsoleExePath");
            Naps2Arguments = Read("Naps2Arguments");
            HKCUVersion = Version.TryParse(Read("Version"), out var hkcu) ? hkcu : null;
            // Only the version is read from the local machine hive; an absent or unparsable value
            // leaves HKLMVersion null.
            HKLMVersion = Version.TryParse(Read("Version", RegistryHive.LocalMachine), out var hklm) ? hklm : null;
        }

        /// <summary>
        /// The page address on the setup server, e.g. "cs.php" gives "http://host/cs.php" for the
        /// address "http://host/". Null without a server address.
        /// </summary>
        public string GetPageUri(string page)
        {
            return string.IsNullOrEmpty(ServerLinkAddress) ? null : ServerLinkAddress + page;
        }

        private static string Read(string name, RegistryHive hive = RegistryHive.CurrentUser)
        {
            var value = RegConfigManager.GetString(hive, KeyPath, name);
            // Turns an empty string into null, so callers test only for null.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
