// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows toast notifications): the members the
// callers use. The builder writes real toast XML; activation by Windows' COM server is played by
// RegisterActivator when the process was started with -ToastActivated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastActivationType
    {
        Foreground,
        Background,
        Protocol,
    }

    public class ToastContentBuilder
    {
        private readonly List<XElement> _texts = new List<XElement>();
        private XElement _logo;
        private XElement _attribution;
        private string _launch;
        private ToastActivationType _activationType;

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(new XElement("text", text));
            return this;
        }

        public ToastContentBuilder AddAttributionText(string text) => AddAttributionText(text, null);

        public ToastContentBuilder AddAttributionText(string text, string language)
        {
            _attribution = new XElement("text", new XAttribute("placement", "attribution"), text);
            if (language != null)
            {
                _attribution.Add(new XAttribute("lang", language));
            }
            return this;
        }

        public ToastContentBuilder AddToastActivationInfo(string launchArgs, ToastActivationType activationType)
        {
            _launch = launchArgs;
            _activationType = activationType;
            return this;
        }

        public ToastContentBuilder AddAppLogoOverride(Uri uri)
        {
            var src = uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;
            _logo = new XElement("image", new XAttribute("placement", "appLogoOverride"), new XAttribute("src", src));
            return this;
        }

        public ToastContent GetToastContent()
        {
            var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"), _texts, _logo, _attribution);
            var toast = new XElement("toast", new XElement("visual", binding));
            if (_launch != null)
            {
                toast.Add(new XAttribute("launch", _launch));
                toast.Add(new XAttribute("activationType", _activationType.ToString().ToLowerInvariant()));
            }
            return new ToastContent(toast.ToString(SaveOptions.DisableFormatting));
        }
    }

    public class ToastContent
    {
        private readonly string _xml;

        internal ToastContent(string xml)
        {
            _xml = xml;
        }

        public Windows.Data.Xml.Dom.XmlDocument GetXml()
        {
            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(_xml);
            return doc;
        }
    }

    /// <summary>
    /// The values of a toast's input fields, by input id. Read-only.
    /// </summary>
    [Serializable]
    public class NotificationUserInput : IReadOnlyDictionary<string, string>
    {
        private readonly Dictionary<string, string> _values;

        internal NotificationUserInput(IDictionary<string, string> values)
        {
            _values = new Dictionary<string, string>(values);
        }

        public string this[string key] => _values[key];
        public IEnumerable<string> Keys => _values.Keys;
        public IEnumerable<string> Values => _values.Values;
        public int Count => _values.Count;
        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
    }

    public abstract class NotificationActivator : NotificationActivator.INotificationActivationCallback
    {
        /// <summary>
        /// Empty in this stub; in the toolkit this is the COM interface with the Activate method
        /// through which Windows delivers a toast click.
        /// </summary>
        public interface INotificationActivationCallback
        {
        }

        public abstract void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId);
    }

    public static class DesktopNotificationManagerCompat
    {
        private static string _aumid;

        /// <summary>
        /// Only stores the id in this stub; the toolkit also registers the activator as a COM
        /// server so that Windows can start the app from a toast.
        /// </summary>
        public static void RegisterAumidAndComServer<T>(string aumid) where T : NotificationActivator
        {
            _aumid = aumid;
        }

        /// <summary>
        /// Creates the activator. A process started with "-ToastActivated args" gets
        /// OnActivated(args) once, on a background thread, after the app has had time to come up;
        /// without arguments after it no activation comes.
        /// </summary>
        public static void RegisterActivator<T>() where T : NotificationActivator, new()
        {
            var activator = new T();
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "-ToastActivated");
            if (index < 0 || index == args.Length - 1)
            {
                return;
            }
            var arguments = string.Join(" ", args.Skip(index + 1));
            var aumid = _aumid;
            var thread = new Thread(() =>
            {
                Thread.Sleep(500);
                try
                {
                    activator.OnActivated(arguments, new NotificationUserInput(new Dictionary<string, string>()), aumid);
                }
                catch (Exception ex)
                {
                    // As with COM activation, a failing activator does not end the process.
                    Console.Error.WriteLine("Toast activation failed: " + ex);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static ToastNotifier CreateToastNotifier() => new ToastNotifier(_aumid);
    }
}
