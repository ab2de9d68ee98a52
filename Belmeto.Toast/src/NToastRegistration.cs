using Belmeto.Configuration.Application;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Belmeto.Toast.Notification
{
    /// <summary>
    /// Single app-wide registration. Instance throws until Register has been called.
    /// </summary>
    public class NToastRegistration
    {
        private readonly string _aumid;

        protected static NToastRegistration _instance;

        protected string _guid;

        public static NToastRegistration Instance => _instance ?? throw new Exception("AUMID is not registered!");

        public string ApplicationUserModelId => _aumid;

        public string Guid => _guid;

        protected NToastRegistration(string aumid, Type type)
        {
            if (aumid == null)
                throw new ArgumentNullException(nameof(aumid));
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // App name and ID must be registered (once) for toasts to work.
            //  - App name - This is registered in the start menu. Each toast will use the display name that is
            //       registered on your Start Menu shortcut.
            //  - App ID   - When going cross-process, COM must register with a GUID.
            var attribute = type.GetCustomAttribute<GuidAttribute>();
            // The activator type must carry a GuidAttribute; its value is the COM identity passed
            // to the shortcut.
            if(attribute == null)
                throw new Exception("Guid attribute not found for " + type.Name);
            _guid = attribute.Value;
            // A fixed prefix is added, so "Viewer" becomes "ZaldaTor.Viewer".
            // ApplicationUserModelId always returns the prefixed value.
            _aumid = "ZaldaTor." + aumid;
        }

        public static NToastRegistration Register<TActivator>(string aumid, string displayName) where TActivator : NToastActivator, new()
        {
            if (aumid == null)
                throw new ArgumentNullException(nameof(aumid));
            if (displayName == null)
                throw new ArgumentNullException(nameof(displayName));
            // The first call wins. Later calls return the existing instance and ignore their
            // activator type, aumid and displayName.
            return _instance ?? (_instance = new NToastRegistration<TActivator>(aumid, displayName));
        }

        /// <summary>
        /// Creates a shortcut as a file in the Start Menu, linked to our EXE. 
        /// </summary>
        /// <param name="displayName"></param>
        protected void CreateShortcut(string displayName)
        {
            // The file is named after displayName in the user's Start Menu Programs folder; "Foo"
            // gives Programs\Foo.lnk.
            var toastShortcutFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), displayName + ".lnk");

            // Only try make the shortcut if it doesn't already exist. 
            if (!File.Exists(toastShortcutFilePath))
            {
                // Runs only when no file exists, so an existing shortcut is never rewritten with a
                // new AUMID or GUID.
                ShortcutManager.RegisterAppForNotifications(toastShortcutFilePath, AssemblyHelper.EntryAssembly.Location, null, ApplicationUserModelId, Guid);
            }
        }
    }

    /// <summary>
    /// Order matters: the AUMID and COM server are registered first, then the activator, and the
    /// shortcut last.
    /// </summary>
    internal class NToastRegistration<T> : NToastRegistration where T : NToastActivator, new()
    {
        /// <summary>
        /// Connects to AUMID registry and registers and configures a COM server.
        /// How it works:
        /// 1 Check if the given AppID is assigned for COM callbacks --> OnActivated function is used if the notification is clicked
        /// 2 IF AppID is not assigned it will create a new COM Server to handle the future calls
        /// </summary>
        /// <param name="aumid"></param>
        /// <param name="displayName"></param>
        internal NToastRegistration(string aumid, string displayName) : base(aumid, typeof(T))
        {
            // Register AUMID and COM server (for MSIX/packaged apps, this no-ops)
            DesktopNotificationManagerCompat.RegisterAumidAndComServer<T>(ApplicationUserModelId);

            // Register COM server and activator
            DesktopNotificationManagerCompat.RegisterActivator<T>();

            CreateShortcut(displayName);
        }
    }

}
