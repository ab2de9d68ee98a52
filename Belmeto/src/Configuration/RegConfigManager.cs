using Microsoft.Win32;

namespace Belmeto.Configuration.Registry
{
    /// <summary>
    /// Reads single values of a configuration key. A missing key or value gives the default.
    /// </summary>
    public static class RegConfigManager
    {
        public static object GetValue(RegistryHive hive, string keyPath, string name, object defaultValue = null)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenSubKey(keyPath, false))
            {
                return key?.GetValue(name, defaultValue) ?? defaultValue;
            }
        }

        public static string GetString(RegistryHive hive, string keyPath, string name)
        {
            return GetValue(hive, keyPath, name) as string;
        }
    }
}
