/*
 * Extends the toolkit's ToastContentBuilder with constructors that preset a logo, a text line, or
 * both. Because the constructors chain, the logo is always added before the text. The builder can
 * also attach foreground launch arguments. Show turns the built content into a Windows XML
 * document and displays it through the desktop notifier.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Belmeto.Toast.Notification
{
    public class NToastBuilder : ToastContentBuilder
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("NToastBuilder");

        public NToastBuilder()
        {
        }

        /// <summary>
        /// The logo goes through the AddLogo extension, so values with no asset mapped add nothing.
        /// </summary>
        public NToastBuilder(NToastLogo logo) : this() => this.AddLogo(logo);

        public NToastBuilder(NToastLogo logo, string text) : this(logo)
        {
            if(text == null)
                throw new ArgumentNullException(nameof(text));
            this.AddText(text);
        }

        public NToastBuilder(string text) : this()
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            this.AddText(text);
        }

        public NToastBuilder AddLaunchArgs(string launchArgs)
        {
            // Returning this keeps chained calls typed as NToastBuilder rather than the base
            // builder.
            this.AddToastActivationInfo(launchArgs, ToastActivationType.Foreground);
            return this;
        }

        public void Show()
        {
            var content = GetToastContent();

            // Make sure to use Windows.Data.Xml.Dom
            Windows.Data.Xml.Dom.XmlDocument doc = content.GetXml();

            // And create the toast notification
            var toast = new ToastNotification(doc);

            // And then show it
            DesktopNotificationManagerCompat.CreateToastNotifier().Show(toast);
        }
    }
}
