using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Belmeto.Wia.Configuration
{
    public enum ColorFormat
    {
        Color,
        Grayscale,
        BlackWhite
    }

    /// <summary>
    /// What NScanner.Transfer applies to the device before it scans.
    /// </summary>
    public class ScannerSettings
    {
        /// <summary>
        /// Named paper sizes in 1/1000 inch (width, height).
        /// </summary>
        internal static readonly Tuple<string, int, int>[] PaperSizes =
        {
            Tuple.Create("A3", 11693, 16535),
            Tuple.Create("A4", 8268, 11693),
            Tuple.Create("A5", 5827, 8268),
            Tuple.Create("A6", 4134, 5827),
            Tuple.Create("B5", 6929, 9843),
            Tuple.Create("Letter", 8500, 11000),
            Tuple.Create("Legal", 8500, 14000),
        };

        public bool Duplex { get; set; }

        /// <summary>
        /// Dots per inch; 0 keeps the device's resolution.
        /// </summary>
        public int Resolution { get; set; }

        public WiaImageFormat SaveFormat { get; set; } = WiaImageFormat.Jpeg;

        [JsonConverter(typeof(StringEnumConverter))]
        public DocumentSource Source { get; set; } = DocumentSource.Auto;

        public int SlotId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ColorFormat ColorFormat { get; private set; } = ColorFormat.Color;

        /// <summary>
        /// The paper size name; null for the largest the source takes.
        /// </summary>
        public string PaperSize { get; private set; }

        /// <summary>
        /// 1/1000 inch; 0 for the largest the source takes.
        /// </summary>
        internal int PaperWidth { get; private set; }
        internal int PaperHeight { get; private set; }

        /// <summary>
        /// "A4", "Letter"... (case-insensitive); null, empty or "Auto" means the largest the source
        /// takes. Another name throws ArgumentException.
        /// </summary>
        public void ParsePaperSize(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                PaperSize = null;
                PaperWidth = PaperHeight = 0;
                return;
            }
            var size = PaperSizes.FirstOrDefault(p => p.Item1.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (size == null)
                throw new ArgumentException("Unknown paper size: " + name, nameof(name));
            PaperSize = size.Item1;
            PaperWidth = size.Item2;
            PaperHeight = size.Item3;
        }

        /// <summary>
        /// "Color", "Gray"/"Grayscale", "BlackWhite"/"Text" (case-insensitive); another name throws
        /// ArgumentException.
        /// </summary>
        public void ParseColorFormat(string name)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "color":
                    ColorFormat = ColorFormat.Color;
                    break;
                case "gray":
                case "grayscale":
                    ColorFormat = ColorFormat.Grayscale;
                    break;
                case "blackwhite":
                case "text":
                    ColorFormat = ColorFormat.BlackWhite;
                    break;
                default:
                    throw new ArgumentException("Unknown color format: " + name, nameof(name));
            }
        }
    }
}
