namespace Belmeto.Wia.Constants
{
    /// <summary>
    /// WIA property ids and flag values used here.
    /// </summary>
    internal static class WiaPropertyId
    {
        /// <summary>
        /// Passed unchanged to WIA property lookups, so each must equal WIA's id for that property.
        /// </summary>
        public const int DeviceName = 7;
        public const int HorizontalBedSize = 3074;
        public const int VerticalBedSize = 3075;
        public const int HorizontalSheetFeedSize = 3076;
        public const int VerticalSheetFeedSize = 3077;
        public const int DocumentHandlingCapabilities = 3086;
        public const int DocumentHandlingStatus = 3087;
        public const int DocumentHandlingSelect = 3088;
        public const int Pages = 3096;
        public const int DataType = 4103;
        public const int CurrentIntent = 6146;
        public const int HorizontalResolution = 6147;
        public const int VerticalResolution = 6148;
        public const int HorizontalStart = 6149;
        public const int VerticalStart = 6150;
        public const int HorizontalExtent = 6151;
        public const int VerticalExtent = 6152;
        public const int Brightness = 6154;
        public const int Contrast = 6155;

        // Document handling capabilities, status and select share these bits.
        public const int Feeder = 1;
        /// <summary>
        /// Bit values, tested with &amp;; a device can report several together.
        /// </summary>
        public const int Flatbed = 2;
        public const int Duplex = 4;

        public const int IntentColor = 1;
        public const int IntentGrayscale = 2;
        public const int IntentText = 4;

        /// <summary>
        /// Plain values compared for equality, not bits: Threshold is 0 and could not be tested
        /// with &amp;.
        /// </summary>
        public const int DataTypeThreshold = 0;
        public const int DataTypeGrayscale = 2;
        public const int DataTypeColor = 3;
    }
}
