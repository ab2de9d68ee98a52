/*
 * Describes a scanned file by its name and writes a 120 by 120 JPEG thumbnail beside it during
 * construction. Only the two file names are exposed in JSON; the private full path is not.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using pridarix.Utilities.Imaging;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services.WIA
{
    [JsonObject(MemberSerialization.OptOut)]
    internal class ScannedItem
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(ScannedItem));

        private readonly string _fullPath;

        [JsonProperty("tempFileName")]
        public string TempFileName { get; }

        [JsonProperty("thumbnailFileName")]
        public string ThumbnailFileName { get; private set; }
        
        public ScannedItem(string fullPath)
        {
            _fullPath = fullPath;
            TempFileName = Path.GetFileName(fullPath);
            GenerateThumbnail();
        }

        private void GenerateThumbnail()
        {
            try
            {
                // The using blocks release the source and resized images even when resizing or
                // saving throws.
                using (var image = Image.FromFile(_fullPath))
                using (Image thumb = Thumbnail.ResizeImage(image, 120, 120, false))
                {
                    string ext = ".jpg";
                    // For scan1.png this gives scan1.thumb.jpg in the same folder, so the
                    // thumbnail shares the scan's base name.
                    string thumbFileName = Path.ChangeExtension(_fullPath, ".thumb" + ext);

                    thumb.Save(thumbFileName, ImageFormat.Jpeg);
                    ThumbnailFileName = Path.GetFileName(thumbFileName);
                }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed; ThumbnailFileName then stays null and the
                // item is still returned.
                Log.Error($"Thumbnail generation error for {TempFileName}", e);
            }

        }
    }
}
