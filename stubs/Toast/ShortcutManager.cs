// Stand-in for the Start-menu shortcut of Microsoft.WindowsAPICodePack.Shell: instead of a .lnk the
// shortcut is a small text file at the given path describing what the shortcut would hold.
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public static class ShortcutManager
    {
        public static void RegisterAppForNotifications(string shortcutPath, string exePath, string arguments, string aumid, string activatorId)
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(shortcutPath));
                Directory.CreateDirectory(folder);
                File.WriteAllLines(shortcutPath, new[]
                {
                    "TargetPath=" + exePath,
                    "Arguments=" + arguments,
                    "AppUserModelID=" + aumid,
                    "ToastActivatorCLSID=" + activatorId,
                });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Shortcut " + shortcutPath + " not written: " + ex.Message);
            }
        }
    }
}
