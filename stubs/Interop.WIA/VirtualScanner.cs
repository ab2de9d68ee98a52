// Stand-in for the scanner behind the WIA automation library (Interop.WIA): one virtual scanner
// with a flatbed and a duplex document feeder. It keeps WIA's documented property ids and error
// HRESULTs and draws each page with System.Drawing at the resolution, extent and intent asked.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WIA
{
    internal sealed class VirtualScanner
    {
        public const string Id = "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0000";
        public const string Name = "pridarix Virtual Scanner";

        // Sheets in the feeder after connecting and after each write of Document Handling Select.
        private const int SheetsPerBatch = 3;

        // WIA_DPS_DOCUMENT_HANDLING_* flags (capabilities, status and select use the same bits).
        private const int Feeder = 1, Flatbed = 2, Duplex = 4;
        // WIA_IPS_CUR_INTENT flags.
        private const int IntentColor = 1, IntentGrayscale = 2, IntentText = 4;
        // WIA_IPA_DATATYPE values.
        private const int DataThreshold = 0, DataGrayscale = 2, DataColor = 3;

        // Sizes in 1/1000 inch: the flatbed takes A4 and Letter, the feeder up to Legal.
        private const int BedWidth = 8500, BedHeight = 11700, FeedWidth = 8500, FeedHeight = 14000;

        private readonly Properties _device;
        private readonly Properties _item;
        /// <summary>
        /// The feeder holds three sheets at the start and again after every write of Document
        /// Handling Select (see NewBatch), whatever value is written; a real scanner's feeder holds
        /// whatever paper is loaded in it.
        /// </summary>
        private int _sheetsLeft = SheetsPerBatch;
        private int _sheet;
        private bool _backPending;
        private int _pageNumber;

        public VirtualScanner(string deviceId)
        {
            DeviceId = deviceId;
            _device = new Properties(new[]
            {
                new Property(2, "Unique Device ID", Id, true),
                new Property(7, "Name", Name, true),
                new Property(3, "Manufacturer", "pridarix", true),
                new Property(4, "Description", Name, true),
                new Property(3074, "Horizontal Bed Size", BedWidth, true),
                new Property(3075, "Vertical Bed Size", BedHeight, true),
                new Property(3076, "Horizontal Sheet Feed Size", FeedWidth, true),
                new Property(3077, "Vertical Sheet Feed Size", FeedHeight, true),
                new Property(3086, "Document Handling Capabilities", Feeder | Flatbed | Duplex, true),
                new Property(3087, "Document Handling Status", Feeder | Flatbed | Duplex, true),
                new Property(3088, "Document Handling Select", Flatbed).Flags(Feeder, Flatbed, Duplex),
                new Property(3096, "Pages", 1).Range(0, 100),
            });
            const int res = 150;
            _item = new Properties(new[]
            {
                new Property(4103, "Data Type", DataColor).List(DataThreshold, DataGrayscale, DataColor),
                new Property(4104, "Bits Per Pixel", 24, true),
                new Property(6146, "Current Intent", 0).Flags(IntentColor, IntentGrayscale, IntentText, 0x10000, 0x20000),
                new Property(6147, "Horizontal Resolution", res).List(75, 100, 150, 200, 300, 600),
                new Property(6148, "Vertical Resolution", res).List(75, 100, 150, 200, 300, 600),
                new Property(6149, "Horizontal Start Position", 0),
                new Property(6150, "Vertical Start Position", 0),
                new Property(6151, "Horizontal Extent", 0),
                new Property(6152, "Vertical Extent", 0),
                new Property(6154, "Brightness", 0).Range(-1000, 1000),
                new Property(6155, "Contrast", 0).Range(-1000, 1000),
            });
            _device[3088].Changed = p => NewBatch();
            _item[6146].Changed = p => SetIntent((int)p.Value);
            _item[4103].Changed = p => SetDataType((int)p.Value);
            _item[6147].Changed = p => Rescale(6149, 6151, 6147, true);
            _item[6148].Changed = p => Rescale(6150, 6152, 6148, true);
            // The whole bed at the start.
            Rescale(6149, 6151, 6147, false);
            Rescale(6150, 6152, 6148, false);
            Device = new Device(deviceId, _device, new Item(this, _item));
        }

        public string DeviceId { get; }

        public Device Device { get; }

        public static Properties CreateInfoProperties()
        {
            return new Properties(new[]
            {
                new Property(2, "Unique Device ID", Id, true),
                new Property(7, "Name", Name, true),
                new Property(3, "Manufacturer", "pridarix", true),
                new Property(4, "Description", Name, true),
            });
        }

        private int Int(Properties props, int id)
        {
            return (int)props[id].Value;
        }

        private bool FeederSelected
        {
            get { return (Int(_device, 3088) & Feeder) != 0; }
        }

        private void NewBatch()
        {
            _sheetsLeft = SheetsPerBatch;
            _sheet = 0;
            _backPending = false;
            UpdateStatus();
            // The window limits follow the selected source.
            Rescale(6149, 6151, 6147, false);
            Rescale(6150, 6152, 6148, false);
        }

        private void UpdateStatus()
        {
            bool paper = _sheetsLeft > 0 || _backPending;
            _device[3087].SetInternal(Flatbed | (paper ? Feeder | Duplex : 0));
        }

        private void SetIntent(int intent)
        {
            if ((intent & IntentColor) != 0)
                SetDataType(DataColor);
            else if ((intent & IntentGrayscale) != 0)
                SetDataType(DataGrayscale);
            else if ((intent & IntentText) != 0)
                SetDataType(DataThreshold);
        }

        private void SetDataType(int dataType)
        {
            _item[4103].SetInternal(dataType);
            _item[4104].SetInternal(dataType == DataColor ? 24 : dataType == DataGrayscale ? 8 : 1);
        }

        /// <summary>
        /// Sets the ranges of one axis' start position and extent (pixels) for the current
        /// resolution and source. A window that was the whole size stays the whole size; another
        /// keeps its size in inches, clamped.
        /// </summary>
        private void Rescale(int posId, int extId, int resId, bool resolutionChanged)
        {
            bool horizontal = posId == 6149;
            int size = FeederSelected ? (horizontal ? FeedWidth : FeedHeight) : (horizontal ? BedWidth : BedHeight);
            int max = (int)((long)size * Int(_item, resId) / 1000);
            Property pos = _item[posId], ext = _item[extId];
            int oldMax = ext.SubTypeMax;
            double factor = resolutionChanged && oldMax > 0 ? (double)max / oldMax : 1;
            bool full = (int)ext.Value >= oldMax;
            int newPos = Math.Min((int)((int)pos.Value * factor), max - 1);
            int newExt = full ? max - newPos : Math.Max(1, Math.Min((int)((int)ext.Value * factor), max - newPos));
            pos.Range(0, max - 1);
            ext.Range(1, max);
            pos.SetInternal(newPos);
            ext.SetInternal(newExt);
            pos.SubTypeDefault = 0;
            ext.SubTypeDefault = max;
        }

        /// <summary>
        /// One page from the selected source. The feeder gives its sheets (front and back when
        /// duplex is selected) and then fails with WIA_ERROR_PAPER_EMPTY.
        /// </summary>
        public ImageFile Scan(string formatId)
        {
            ImageFormat format;
            string extension;
            switch ((formatId ?? "").ToUpperInvariant())
            {
                case FormatID.wiaFormatBMP: format = ImageFormat.Bmp; extension = "bmp"; break;
                case FormatID.wiaFormatPNG: format = ImageFormat.Png; extension = "png"; break;
                case FormatID.wiaFormatGIF: format = ImageFormat.Gif; extension = "gif"; break;
                case FormatID.wiaFormatJPEG: format = ImageFormat.Jpeg; extension = "jpg"; break;
                case FormatID.wiaFormatTIFF: format = ImageFormat.Tiff; extension = "tif"; break;
                default: throw HResult.Error(HResult.E_INVALIDARG, "Unsupported format " + formatId);
            }

            string source;
            if (FeederSelected)
            {
                if (_backPending)
                {
                    _backPending = false;
                    source = string.Format("Feeder, sheet {0}, back", _sheet);
                }
                else
                {
                    if (_sheetsLeft == 0)
                        throw HResult.Error(HResult.WIA_ERROR_PAPER_EMPTY, "There are no documents in the document feeder.");
                    _sheetsLeft--;
                    _sheet++;
                    _backPending = (Int(_device, 3088) & Duplex) != 0;
                    source = string.Format("Feeder, sheet {0}{1}", _sheet, _backPending ? ", front" : "");
                }
                UpdateStatus();
            }
            else
            {
                source = "Flatbed";
            }
            _pageNumber++;

            int xres = Int(_item, 6147), yres = Int(_item, 6148);
            int width = Int(_item, 6151), height = Int(_item, 6152);
            int dataType = Int(_item, 4103), depth = Int(_item, 4104);
            int brightness = Int(_item, 6154), contrast = Int(_item, 6155);
            string mode = dataType == DataColor ? "Color" : dataType == DataGrayscale ? "Grayscale" : "Black and white";

            // The page is a test image drawn from the current settings and the page count, not
            // read from paper as a real scanner's transfer would be.
            using (var page = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                page.SetResolution(xres, yres);
                using (var g = Graphics.FromImage(page))
                {
                    // Positions in inches, drawn in pixels.
                    Func<float, float> x = inch => inch * xres;
                    Func<float, float> y = inch => inch * yres;
                    g.Clear(Color.White);
                    using (var pen = new Pen(Color.Black, Math.Max(1, x(0.03f))))
                        g.DrawRectangle(pen, x(0.2f), y(0.2f), width - x(0.4f), height - y(0.4f));
                    // Colour bars and a grey ramp, so the intent shows in the pixels.
                    Color[] bars = { Color.Red, Color.Green, Color.Blue, Color.Yellow, Color.Black, Color.Gray, Color.LightGray };
                    for (int i = 0; i < bars.Length; i++)
                    {
                        using (var brush = new SolidBrush(bars[i]))
                            g.FillRectangle(brush, x(0.5f + i * 0.6f), height - y(1.2f), x(0.5f), y(0.6f));
                    }
                    using (var big = new Font(FontFamily.GenericSansSerif, 96 * yres / 72f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var small = new Font(FontFamily.GenericSansSerif, 12 * yres / 72f, GraphicsUnit.Pixel))
                    {
                        string text = Name + "\n"
                            + "Page " + _pageNumber + " (" + source + ")\n"
                            + string.Format("{0} x {1} dpi, {2} x {3} px, {4} ({5} bit)\n", xres, yres, width, height, mode, depth)
                            + string.Format("Window at {0}, {1} px; brightness {2}, contrast {3}\n", Int(_item, 6149), Int(_item, 6150), brightness, contrast)
                            + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        g.DrawString(text, small, Brushes.Black, x(0.5f), y(0.5f));
                        g.DrawString(_pageNumber.ToString(), big, Brushes.DarkBlue, x(0.5f), y(2.0f));
                    }
                }
                // Brightness, contrast and the grey or black-and-white conversion are done here in
                // software on the drawn page, whereas with a real device the driver or scanner
                // produces them.
                Adjust(page, dataType, brightness, contrast);
                byte[] data = Encode(page, dataType, format);
                return new ImageFile(data, FormatIdOf(format), extension, width, height, xres, yres, depth);
            }
        }

        private static string FormatIdOf(ImageFormat format)
        {
            if (format.Equals(ImageFormat.Png)) return FormatID.wiaFormatPNG;
            if (format.Equals(ImageFormat.Gif)) return FormatID.wiaFormatGIF;
            if (format.Equals(ImageFormat.Jpeg)) return FormatID.wiaFormatJPEG;
            if (format.Equals(ImageFormat.Tiff)) return FormatID.wiaFormatTIFF;
            return FormatID.wiaFormatBMP;
        }

        /// <summary>
        /// Brightness and contrast (-1000..1000) per channel, then grey (luma) or black and white
        /// (threshold at the middle) for the data type.
        /// </summary>
        private static void Adjust(Bitmap page, int dataType, int brightness, int contrast)
        {
            if (dataType == DataColor && brightness == 0 && contrast == 0)
                return;
            var map = new byte[256];
            double c = contrast >= 0 ? 1 + contrast / 250.0 : 1 + contrast / 1000.0;
            for (int i = 0; i < 256; i++)
                map[i] = (byte)Math.Max(0, Math.Min(255, (i - 128) * c + 128 + brightness * 255 / 1000));

            var rect = new Rectangle(0, 0, page.Width, page.Height);
            BitmapData bits = page.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[bits.Stride];
                for (int y = 0; y < page.Height; y++)
                {
                    IntPtr line = bits.Scan0 + y * bits.Stride;
                    Marshal.Copy(line, row, 0, row.Length);
                    for (int x = 0; x < page.Width * 3; x += 3)
                    {
                        byte b = map[row[x]], g = map[row[x + 1]], r = map[row[x + 2]];
                        if (dataType != DataColor)
                        {
                            int l = (r * 299 + g * 587 + b * 114) / 1000;
                            if (dataType == DataThreshold)
                                l = l >= 128 ? 255 : 0;
                            r = g = b = (byte)l;
                        }
                        row[x] = b;
                        row[x + 1] = g;
                        row[x + 2] = r;
                    }
                    Marshal.Copy(row, 0, line, row.Length);
                }
            }
            finally
            {
                page.UnlockBits(bits);
            }
        }

        /// <summary>
        /// Grey and black-and-white pages become 8 and 1 bit indexed images where the encoder takes
        /// them (BMP, PNG, GIF); JPEG and TIFF keep the grey 24 bit pixels.
        /// </summary>
        private static byte[] Encode(Bitmap page, int dataType, ImageFormat format)
        {
            bool indexed = dataType != DataColor
                && (format.Equals(ImageFormat.Bmp) || format.Equals(ImageFormat.Png) || format.Equals(ImageFormat.Gif));
            using (var ms = new MemoryStream())
            {
                if (indexed)
                {
                    using (var image = ToIndexed(page, dataType == DataGrayscale))
                        image.Save(ms, format);
                }
                else
                {
                    page.Save(ms, format);
                }
                return ms.ToArray();
            }
        }

        private static Bitmap ToIndexed(Bitmap page, bool gray)
        {
            int w = page.Width, h = page.Height;
            var result = new Bitmap(w, h, gray ? PixelFormat.Format8bppIndexed : PixelFormat.Format1bppIndexed);
            result.SetResolution(page.HorizontalResolution, page.VerticalResolution);
            ColorPalette palette = result.Palette;
            for (int i = 0; i < palette.Entries.Length; i++)
            {
                int v = gray ? i : i * 255;
                palette.Entries[i] = Color.FromArgb(v, v, v);
            }
            result.Palette = palette;

            BitmapData src = page.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            BitmapData dst = result.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, result.PixelFormat);
            try
            {
                var inRow = new byte[src.Stride];
                var outRow = new byte[dst.Stride];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(src.Scan0 + y * src.Stride, inRow, 0, inRow.Length);
                    Array.Clear(outRow, 0, outRow.Length);
                    for (int x = 0; x < w; x++)
                    {
                        byte v = inRow[x * 3];
                        if (gray)
                            outRow[x] = v;
                        else if (v >= 128)
                            outRow[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                    Marshal.Copy(outRow, 0, dst.Scan0 + y * dst.Stride, outRow.Length);
                }
            }
            finally
            {
                page.UnlockBits(src);
                result.UnlockBits(dst);
            }
            return result;
        }
    }
}
