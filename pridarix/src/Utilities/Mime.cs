using System.Web;

namespace pridarix.Utilities
{
    public static class Mime
    {
        /// <summary>
        /// For example ".jpg" gives "image/jpeg"; an unknown extension gives
        /// "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string extension) => MimeMapping.GetMimeMapping("file" + extension);
    }

    /// <summary>
    /// WIA scanning mode (registry WIAMode); 0 turns WIA scanning off.
    /// </summary>
    public enum WiaEnabled
    {
        Disabled = 0,
        Enabled = 1,
        Auto = 2
    }
}
