/*
 * Opens the Windows registry editor at a chosen key by first writing that key as the editor's
 * remembered last key under the current user, then starting regedit. When a callback is given and
 * a process started, the callback gets that process on a background thread. HiveName turns the
 * hive into the root name used at the start of the remembered path.
 */
using System;
using System.Diagnostics;
using System.Threading;
using log4net;
using Microsoft.Win32;

namespace pridarix.Utilities
{
    public static class RegTools
    {
        private static readonly ILog Log = LogManager.GetLogger("RegTools");

        private const string RegeditKey = @"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit";

        /// <summary>
        /// Opens the registry editor at hive\key: the editor shows the key it last had open, so
        /// that value is set first. The callback gets the editor's process on a background thread.
        /// </summary>
        public static void OpenRegistryEditor(string key, RegistryHive hive, Action<Process> callback)
        {
            // Builds a path such as Computer\HKEY_CURRENT_USER\Software\X. For key "\Software\X\"
            // the Trim drops the outer backslashes, and a null or empty key leaves just the hive
            // root.
            string lastKey = @"Computer\" + HiveName(hive) + (string.IsNullOrEmpty(key) ? "" : @"\" + key.Trim('\\'));
            // CreateSubKey opens the key, or creates it when regedit has never stored settings for
            // this user.
            using (RegistryKey regedit = Registry.CurrentUser.CreateSubKey(RegeditKey))
            {
                regedit.SetValue("LastKey", lastKey, RegistryValueKind.String);
            }
            Log.Debug("Start regedit at " + lastKey);

            // -m lets a further editor instance open.
            Process process = Process.Start("regedit", "-m");
            if (callback == null || process == null)
                return;
            // The callback runs off the caller's thread so it can wait on the editor without
            // blocking. Its exceptions are caught and logged, because an exception left unhandled
            // on this thread would end the whole process.
            var thread = new Thread(() =>
            {
                try
                {
                    callback(process);
                }
                catch (Exception ex)
                {
                    Log.Error("Registry editor callback failed", ex);
                }
            });
            // A background thread does not keep the program alive after its other threads have
            // finished.
            thread.IsBackground = true;
            thread.Start();
        }

        private static string HiveName(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot: return "HKEY_CLASSES_ROOT";
                case RegistryHive.CurrentUser: return "HKEY_CURRENT_USER";
                case RegistryHive.LocalMachine: return "HKEY_LOCAL_MACHINE";
                case RegistryHive.Users: return "HKEY_USERS";
                case RegistryHive.CurrentConfig: return "HKEY_CURRENT_CONFIG";
                // Any other RegistryHive value, such as PerformanceData, has no root name here and
                // throws.
                default: throw new ArgumentOutOfRangeException(nameof(hive), hive, null);
            }
        }
    }
}
