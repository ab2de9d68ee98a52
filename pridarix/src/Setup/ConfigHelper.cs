/*
 * Reads and writes per-user settings stored as values under HKCU at ConfigRoot. All reads go
 * through GetValue, which never throws: a missing key, a missing value or a registry error yields
 * the default. The typed getters also map a value of the wrong type to their default. SetValue
 * creates the key if needed and deletes the value when given null.
 */
using System;
using Microsoft.Win32;
using Belmeto;
using Belmeto.Configuration;
using System.Security.AccessControl;


namespace pridarix.Setup
{
    class ConfigHelper
    {
        public const string ConfigRoot = "Software\\ValbeNo\\PRIDARIX";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ConfigHelper");

        public static bool GetBoolValue(string key)
        {
            // A missing or non-integer value reads as 0, and so as false; any non-zero DWORD, e.g.
            // 2, is true.
            int v = GetIntValue(key);
            return v != 0;
        }

        public static int GetIntValue(string key, int def = 0)
        {
            object obj = GetValue(key);
            if (obj == null)
                return def;
            else if (obj is int)
                return (int) obj;
            return def;
        }

        public static string GetStringValue(string key)
        {
            object obj = GetValue(key);
            // Null and string values pass through; any other stored type, e.g. a DWORD, gives
            // null.
            if (obj == null || obj is string) return (string) obj;
            return null;
        }

        public static object GetValue(string key, object defaultValue = null)
        {
            try
            {
                // The key is opened read-only. A missing key yields null here and falls through to
                // defaultValue.
                using (
                    RegistryKey subKey = Registry.CurrentUser
                                                 .OpenSubKey(ConfigRoot,
                                                             RegistryKeyPermissionCheck.ReadSubTree,
                                                             RegistryRights.QueryValues)) 
                {
                    if (subKey != null)
                    {
                        return subKey.GetValue(key, defaultValue);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller gets defaultValue.
                Log.Error("Registry read error for " + key, e);
            }
            return defaultValue;
        }


        public static void SetValue(string key, object value, RegistryValueKind kind)
        {
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(ConfigRoot, true))
            {
                if (subKey != null)
                {
                    // Null means delete. The existence check keeps DeleteValue from throwing for a
                    // value that is not there; other write errors propagate.
                    if (value == null)
                    {
                        Log.Debug("Reg.Delete " + key);
                        if (subKey.GetValue(key) != null)
                            subKey.DeleteValue(key);
                    }
                    else
                    {
                        Log.DebugFormat("Reg.SetValue {0} = {1}", key, value);
                        subKey.SetValue(key, value, kind);
                    }
                }
            }
        }
    }
}
