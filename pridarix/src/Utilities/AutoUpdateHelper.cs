using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Belmeto.Configuration.Application;
using Dms.AutoUpdate.FeedStoreTransport;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Utilities
{
    /// <summary>
    /// Asks the DMS server's update feed (&lt;server&gt;autoupdate/feed.json) for an installer newer
    /// than the running program, and runs the one found when the page asks for it.
    /// </summary>
    public class AutoUpdateHelper
    {
        private static readonly ILog Log = LogManager.GetLogger("AutoUpdateHelper");

        public static AutoUpdateHelper Instance { get; } = new AutoUpdateHelper();

        private AutoUpdateHelper()
        {
        }

        /// <summary>
        /// The newest installer above the running version found by the last successful check, or
        /// null. A failed check leaves it as it was.
        /// </summary>
        public Entry FoundItem { get; private set; }

        /// <summary>
        /// Reads the feed in the background. The task ends with the entry found (null when none is
        /// newer), or with the exception that stopped the check.
        /// </summary>
        public TaskCompletionSource<Entry> Check(string serverUrl)
        {
            var tcs = new TaskCompletionSource<Entry>();
            Task.Run(() =>
            {
                try
                {
                    if (serverUrl == null)
                        throw new ArgumentNullException(nameof(serverUrl), "No server address to check for updates.");

                    string json;
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        json = client.DownloadString(serverUrl + "autoupdate/feed.json");
                    }

                    var entries = JsonConvert.DeserializeObject<Entry[]>(json) ?? new Entry[0];
                    var running = Normalize(AssemblyHelper.EntryAssembly.GetName().Version);
                    var found = entries
                        .Where(e => e?.Version != null && !string.IsNullOrEmpty(e.FileName))
                        .Where(e => Normalize(e.Version) > running)
                        .OrderByDescending(e => Normalize(e.Version))
                        .FirstOrDefault();

                    FoundItem = found;
                    Log.Debug(found == null
                        ? $"No update above {running} in {entries.Length} feed entries"
                        : $"Update found: {found.FileName} ({found.Version}), running {running}");
                    tcs.TrySetResult(found);
                }
                catch (Exception ex)
                {
                    Log.Error("Update check failed", ex);
                    tcs.TrySetException(ex);
                }
            });
            return tcs;
        }

        /// <summary>
        /// Downloads the installer found by the last check into the temp folder and starts
        /// msiexec /i on it. Any other file name is refused with an ApplicationException.
        /// </summary>
        public void HandleUpdateRequest(string fileName, string msiArguments, string serverUrl)
        {
            var item = FoundItem;
            if (item == null)
                throw new ApplicationException($"No update is available, so '{fileName}' cannot be installed.");
            if (!string.Equals(fileName, item.FileName, StringComparison.Ordinal))
                throw new ApplicationException($"The requested update '{fileName}' is not the available one ('{item.FileName}').");
            if (serverUrl == null)
                throw new ArgumentNullException(nameof(serverUrl), "No server address to download the update from.");

            var file = Path.Combine(Path.GetTempPath(), item.FileName);
            using (var client = new WebClient())
            {
                client.DownloadFile(serverUrl + "autoupdate/" + Uri.EscapeDataString(item.FileName), file);
            }

            var arguments = $"/i \"{file}\" {msiArguments}".TrimEnd();
            Log.Info($"Starting msiexec {arguments}");
            Process.Start(new ProcessStartInfo("msiexec", arguments) { UseShellExecute = false })?.Dispose();
        }

        /// <summary>
        /// Missing parts count as 0, so that 1.2.3 equals 1.2.3.0.
        /// </summary>
        private static Version Normalize(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
