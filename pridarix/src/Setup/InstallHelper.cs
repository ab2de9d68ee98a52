/*
 * Manages the per-user autostart entry under the HKCU Run key, stored under the AutoRunIdKey name.
 * Install removes any old entry and writes the executable path plus optional arguments.
 * InstallState reads the entry back and checks that it begins with that same path. Both derive the
 * path through ExePathForRegValue, so an executable on a network path can be neither installed nor
 * checked. DisplayInstallState only logs the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Belmeto;
using Belmeto.Configuration.Application;

namespace pridarix.Setup
{
    public class InstallHelper
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("InstallHelper");
        private const string AutoRunIdKey = "DMS One Client Suite";
        private const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public enum State
        {
            NotInstalled,
            Installed,
            Invalid
        }

        [DllImport("shlwapi.dll")]
        private static extern bool PathIsNetworkPath(string pszPath);

        /// <summary>
        /// The path comes from Assembly.Location, then from the CodeBase URI, then from the current
        /// process's main module, and is turned into a full path. It is null only when all three
        /// fail.
        /// </summary>
        public static string ExePath(Assembly assembly) {
            string exeFileName = assembly?.Location;
            if (exeFileName == null && assembly != null) {
                exeFileName = new Uri(assembly.CodeBase).LocalPath;
            }

            if (exeFileName == null) {
                ProcessModule mainModule = Process.GetCurrentProcess().MainModule;
                exeFileName = mainModule?.FileName;
            }

            return exeFileName != null ? new FileInfo(exeFileName).FullName : null;
        }

        public static string GetEntryValue()
        {
            using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunKey)) {
                object v = runKey?.GetValue(AutoRunIdKey);
                if (v is string) {
                    return v as string;
                }
            }
            return null;
        }

        public static void Install(Assembly executingAssembly, string exeArgs)
        {
            Uninstall();
            string exePath = ExePathForRegValue(executingAssembly);
            if (!string.IsNullOrEmpty(exeArgs))
                exePath += " " + exeArgs;
            AddEntry(exePath);
        }

        public static State InstallState(Assembly executingAssembly)
        {
            string v = GetEntryValue();
            // An absent, non-string or blank entry means not installed.
            if (string.IsNullOrWhiteSpace(v))
            {
                return State.NotInstalled;
            }
            // The match is a case-insensitive prefix because Install appends arguments. With the
            // exe at C:\Program Files\p.exe and args -s, the entry is "C:\Program Files\p.exe" -s,
            // which starts with the quoted path. An entry for any other location counts as
            // Invalid.
            if (v.StartsWith(ExePathForRegValue(executingAssembly), StringComparison.CurrentCultureIgnoreCase))
            {
                return State.Installed;
            }
            return State.Invalid;
        }

        public static void Uninstall()
        {
            DeleteEntry();
        }

        private static string GetEntry(string value)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
            {
                return key?.GetValue(AutoRunIdKey) as string;
            }
        }


        private static void AddEntry(string value)
        {
            // Created when missing: Windows always has the Run key, Mono's registry starts empty.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key != null) {
                    // Any previous value is removed before the new string is written.
                    if (key.GetValue(AutoRunIdKey) != null)
                    {
                        key.DeleteValue(AutoRunIdKey);
                    }

                    key.SetValue(AutoRunIdKey, value, RegistryValueKind.String);
                }
            }
        }
        private static void DeleteEntry()
        {
            // A missing Run key or value is left alone, so calling this with no entry does
            // nothing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
            {
                if (key != null)
                {
                    if (key.GetValue(AutoRunIdKey) != null)
                    {
                        key.DeleteValue(AutoRunIdKey);
                    }
                }
            }
        }


        private static string ExePathForRegValue(Assembly executingAssembly) {
            string exePath = ExePath(executingAssembly);
            Log.Debug("Exe Path: " + exePath);
            // Paths that shlwapi reports as network paths are refused with CsException.
            if (PathIsNetworkPath(exePath)) 
                throw new CsException("Network drive is not supported!");
            // Paths with spaces are quoted so the Run entry keeps the executable apart from its
            // arguments. Paths without spaces stay unquoted, and InstallState builds its prefix
            // the same way.
            if (exePath.Contains(' ')) 
                exePath = "\"" + exePath + "\"";
            return exePath;
        }

        internal static void DisplayInstallState(bool isStartinstalledCommand, string prefix)
        {
            State v = InstallState(AssemblyHelper.EntryAssembly);
            switch (v)
            {
                case State.NotInstalled:
                    Log.Debug(prefix + ": Install State is Not installed");
                    break;
                case State.Installed:
                    Log.Debug(prefix + ": Install State is Installed");
                    break;
                case State.Invalid:
                    // Invalid is logged only outside the start-installed command; otherwise
                    // nothing is logged.
                    if (!isStartinstalledCommand)
                        Log.Debug(prefix + ": Install State is Invalid. Entry mismatch: " + GetEntryValue());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
