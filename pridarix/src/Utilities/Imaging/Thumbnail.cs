using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace pridarix.Utilities.Imaging
{
    public static class Thumbnail
    {
        /// <summary>
        /// A new bitmap that fits width x height with the image's aspect kept. A smaller image is
        /// only made bigger when enlarge is set.
        /// </summary>
        public static Image ResizeImage(Image image, int width, int height, bool enlarge)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
            if (!enlarge)
                scale = Math.Min(scale, 1.0);
            int w = Math.Max(1, (int)Math.Round(image.Width * scale));
            int h = Math.Max(1, (int)Math.Round(image.Height * scale));

            var result = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(Color.White);
                g.DrawImage(image, 0, 0, w, h);
            }
            return result;
        }
    }
}
