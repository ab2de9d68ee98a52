/*
 * Builds serialisable descriptions of scanners in one of three ways: from a live WIA connection,
 * from a process-wide cache filled by those connections, or for a simulated device with fixed
 * contents. Describe reads the device's handling capabilities, resolution, data type and bed
 * sizes. It maps them onto the names and paper table that ScannerSettings uses, so the offered
 * lists match what it accepts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Belmeto.Wia.Configuration;
using Belmeto.Wia.Constants;
using Newtonsoft.Json;

namespace Belmeto.Wia.Api
{
    /// <summary>
    /// What a scanner offers: its sources, resolutions, colour formats and paper sizes, in the
    /// names ScannerSettings parses.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectedDeviceInfo
    {
        /// <summary>
        /// Candidates offered when the device reports a resolution range rather than a list.
        /// </summary>
        private static readonly int[] CommonResolutions = { 75, 100, 150, 200, 240, 300, 400, 600, 1200 };

        /// <summary>
        /// Keyed by device id without regard to case and shared by all threads; entries are
        /// replaced but never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConnectedDeviceInfo> Cache =
            new ConcurrentDictionary<string, ConnectedDeviceInfo>(StringComparer.OrdinalIgnoreCase);

        private ConnectedDeviceInfo()
        {
        }

        [JsonProperty("id")]
        public string Id { get; private set; }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("sources")]
        public List<string> Sources { get; private set; }

        [JsonProperty("resolutions")]
        public List<int> Resolutions { get; private set; }

        [JsonProperty("colorFormats")]
        public List<string> ColorFormats { get; private set; }

        [JsonProperty("paperSizes")]
        public List<string> PaperSizes { get; private set; }

        /// <summary>
        /// Only for a simulated device asked by a protocol 1.0 page, which takes the source and
        /// the paper size as single strings.
        /// </summary>
        [JsonProperty("documentSource", NullValueHandling = NullValueHandling.Ignore)]
        public string LegacyDocumentSource { get; private set; }

        [JsonProperty("paperSize", NullValueHandling = NullValueHandling.Ignore)]
        public string LegacyPaperSize { get; private set; }

        /// <summary>
        /// Connects the device and describes it; the description is cached. Null when the device
        /// cannot be connected.
        /// </summary>
        public static ConnectedDeviceInfo ConnectAndCreate(string deviceId)
        {
            NScanner scanner = NScanner.Create(deviceId);
            // A device that cannot be created is not cached, so an earlier description for the
            // same id stays available to CreateFromCache.
            if (scanner == null)
                return null;
            ConnectedDeviceInfo info = Describe(scanner);
            Cache[deviceId] = info;
            return info;
        }

        public static ConnectedDeviceInfo CreateFromCache(string deviceId)
        {
            // ConcurrentDictionary rejects a null key, so null is answered here.
            if (deviceId == null)
                return null;
            ConnectedDeviceInfo info;
            return Cache.TryGetValue(deviceId, out info) ? info : null;
        }

        /// <summary>
        /// A device id "driver/profile" served by an external program, which decides source,
        /// resolution, colour and paper itself: source "Auto" and no lists to choose from.
        /// </summary>
        public static ConnectedDeviceInfo CreateFromSimulated(string deviceId, bool legacy)
        {
            if (deviceId == null)
                throw new ArgumentNullException(nameof(deviceId));
            // Only the first slash splits: "drv/a/b" gets the name "a/b", and an id without a
            // slash is used whole as the name.
            int slash = deviceId.IndexOf('/');
            return new ConnectedDeviceInfo
            {
                Id = deviceId,
                Name = slash >= 0 ? deviceId.Substring(slash + 1) : deviceId,
                Sources = new List<string> { DocumentSource.Auto.ToString() },
                Resolutions = new List<int>(),
                ColorFormats = new List<string>(),
                PaperSizes = new List<string>(),
                LegacyDocumentSource = legacy ? DocumentSource.Auto.ToString() : null,
                LegacyPaperSize = legacy ? "Auto" : null,
            };
        }

        private static ConnectedDeviceInfo Describe(NScanner scanner)
        {
            WIA.Properties device = scanner.Device.Properties, item = scanner.Item.Properties;
            // caps is a bit set; each source present adds its name, in the order flatbed, feeder,
            // duplex.
            int caps = NScanner.ReadInt(device, WiaPropertyId.DocumentHandlingCapabilities, WiaPropertyId.Flatbed);
            bool flatbed = (caps & WiaPropertyId.Flatbed) != 0, feeder = (caps & WiaPropertyId.Feeder) != 0;

            var sources = new List<string>();
            if (flatbed)
                sources.Add(DocumentSource.Flatbed.ToString());
            if (feeder)
                sources.Add(DocumentSource.Adf.ToString());
            if ((caps & WiaPropertyId.Duplex) != 0)
                sources.Add("Duplex");

            var resolutions = new List<int>();
            WIA.Property resolution = item[WiaPropertyId.HorizontalResolution];
            // A list is taken as is. A range is cut down to the common values within it that lie a
            // whole number of steps above the minimum: min 100, max 600 and step 50 keep 100, 150,
            // 200, 300, 400 and 600 but not 240. A step of 0 or 1 skips the step test, which also
            // avoids a modulo by zero.
            if (resolution.SubType == WIA.WiaSubType.ListSubType)
                resolutions.AddRange(resolution.SubTypeValues.Cast<object>().Select(Convert.ToInt32));
            else if (resolution.SubType == WIA.WiaSubType.RangeSubType)
                resolutions.AddRange(CommonResolutions.Where(r => r >= resolution.SubTypeMin && r <= resolution.SubTypeMax
                    && (resolution.SubTypeStep <= 1 || (r - resolution.SubTypeMin) % resolution.SubTypeStep == 0)));
            else
                resolutions.Add(Convert.ToInt32(resolution.Value));

            var colorFormats = new List<string>();
            WIA.Property dataType = item.Exists(WiaPropertyId.DataType) ? item[WiaPropertyId.DataType] : null;
            // Without a listed data type all three formats are assumed; the output order is always
            // Color, Grayscale, BlackWhite, whatever order the device lists.
            var dataTypes = dataType != null && dataType.SubType == WIA.WiaSubType.ListSubType
                ? dataType.SubTypeValues.Cast<object>().Select(Convert.ToInt32).ToList()
                : new List<int> { WiaPropertyId.DataTypeColor, WiaPropertyId.DataTypeGrayscale, WiaPropertyId.DataTypeThreshold };
            if (dataTypes.Contains(WiaPropertyId.DataTypeColor))
                colorFormats.Add(ColorFormat.Color.ToString());
            if (dataTypes.Contains(WiaPropertyId.DataTypeGrayscale))
                colorFormats.Add(ColorFormat.Grayscale.ToString());
            if (dataTypes.Contains(WiaPropertyId.DataTypeThreshold))
                colorFormats.Add(ColorFormat.BlackWhite.ToString());

            // Sizes come straight from the device and are compared with the 1/1000-inch table, so
            // a size of 0 admits no paper for that source.
            int bedWidth = NScanner.ReadInt(device, WiaPropertyId.HorizontalBedSize, 0), bedHeight = NScanner.ReadInt(device, WiaPropertyId.VerticalBedSize, 0);
            int feedWidth = NScanner.ReadInt(device, WiaPropertyId.HorizontalSheetFeedSize, 0), feedHeight = NScanner.ReadInt(device, WiaPropertyId.VerticalSheetFeedSize, 0);
            // A paper size is kept when it fits the flatbed or the feeder. For example, a flatbed
            // of 8500 by 11700 keeps A4, A5, A6, B5 and Letter but not A3 or Legal.
            var paperSizes = ScannerSettings.PaperSizes
                .Where(p => (flatbed && p.Item2 <= bedWidth && p.Item3 <= bedHeight)
                    || (feeder && p.Item2 <= feedWidth && p.Item3 <= feedHeight))
                .Select(p => p.Item1)
                .ToList();

            // The name falls back to the WIA device id when the property is missing. The legacy
            // fields stay null and are left out of the JSON.
            return new ConnectedDeviceInfo
            {
                Id = scanner.Device.DeviceID,
                Name = device.Exists(WiaPropertyId.DeviceName) ? Convert.ToString(device[WiaPropertyId.DeviceName].Value) : scanner.Device.DeviceID,
                Sources = sources,
                Resolutions = resolutions,
                ColorFormats = colorFormats,
                PaperSizes = paperSizes,
            };
        }
    }
}
