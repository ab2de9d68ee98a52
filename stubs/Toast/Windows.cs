// Stand-in for Windows.UI.Notifications and Windows.Data.Xml.Dom (Windows toast notifications): a
// shown toast is appended as one line to toasts.log in the temp folder.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument : System.Xml.XmlDocument
    {
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content)
        {
            Content = content;
        }

        public Windows.Data.Xml.Dom.XmlDocument Content { get; }
    }

    public class ToastNotifier
    {
        private static readonly object Sync = new object();
        private readonly string _aumid;

        internal ToastNotifier(string aumid)
        {
            _aumid = aumid;
        }

        /// <summary>
        /// Appends "time TAB aumid TAB launch args TAB texts joined by ' | '" to toasts.log.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            var root = notification.Content.DocumentElement;
            var launch = root.GetAttribute("launch");
            var texts = root.SelectNodes("//text").Cast<System.Xml.XmlNode>().Select(n => n.InnerText);
            var line = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), _aumid, launch, string.Join(" | ", texts));
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "toasts.log"), line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
    }
}
