using System;
using System.Linq;

namespace Belmeto.Wia
{
    /// <summary>
    /// An image format a WIA item transfers into: the file extension it is saved with and WIA's
    /// format id.
    /// </summary>
    public class WiaImageFormat
    {
        public static readonly WiaImageFormat Bmp = new WiaImageFormat(".bmp", WIA.FormatID.wiaFormatBMP, "bmp");
        public static readonly WiaImageFormat Png = new WiaImageFormat(".png", WIA.FormatID.wiaFormatPNG, "png");
        public static readonly WiaImageFormat Gif = new WiaImageFormat(".gif", WIA.FormatID.wiaFormatGIF, "gif");
        public static readonly WiaImageFormat Jpeg = new WiaImageFormat(".jpg", WIA.FormatID.wiaFormatJPEG, "jpg", "jpeg", "jpe");
        public static readonly WiaImageFormat Tiff = new WiaImageFormat(".tiff", WIA.FormatID.wiaFormatTIFF, "tiff", "tif");

        private static readonly WiaImageFormat[] All = { Bmp, Png, Gif, Jpeg, Tiff };

        private readonly string[] _names;

        private WiaImageFormat(string extension, string formatId, params string[] names)
        {
            Extension = extension;
            FormatId = formatId;
            _names = names;
        }

        /// <summary>
        /// With the dot, e.g. ".jpg".
        /// </summary>
        public string Extension { get; }

        public string FormatId { get; }

        /// <summary>
        /// Finds the format from a name ("Jpeg"), an extension ("jpg", ".jpg") or a file name
        /// ("x.JPG"), ignoring case; null when unknown.
        /// </summary>
        public static WiaImageFormat FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            int dot = name.LastIndexOf('.');
            string key = (dot >= 0 ? name.Substring(dot + 1) : name).Trim();
            return All.FirstOrDefault(f => f._names.Contains(key, StringComparer.OrdinalIgnoreCase));
        }
    }
}
