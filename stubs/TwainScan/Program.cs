// Stand-in for the TwainScan program (TWAIN scanning to PDF).
// Usage: TwainScan.exe <output.pdf> <color> <resolution>
//   color: 0 black and white, 1 gray, 2 colour; resolution: 50..1200 dpi.
// "Scans" one A4 page: draws it with System.Drawing in the asked colour mode, puts it into a
// one-page PDF (PDFsharp) and writes a JPEG thumbnail <output.pdf>.thumb beside it. Prints "0" and
// exits 0 on success; otherwise prints the error text and exits 1.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TwainScan
{
    internal static class Program
    {
        // Pages are drawn at the asked resolution up to this, to keep a 1200 dpi page in memory.
        private const int MaxRenderDpi = 300;

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 3)
                    throw new ArgumentException("Usage: TwainScan.exe <output.pdf> <color 0|1|2> <resolution 50..1200>");
                if (!int.TryParse(args[1], out var color) || color < 0 || color > 2)
                    throw new ArgumentException($"Unsupported color mode {args[1]}");
                if (!int.TryParse(args[2], out var resolution) || resolution < 50 || resolution > 1200)
                    throw new ArgumentException($"Unsupported resolution {args[2]}");

                Scan(Path.GetFullPath(args[0]), color, resolution);
                Console.WriteLine("0");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Scan(string pdfFile, int color, int resolution)
        {
            var dpi = Math.Min(resolution, MaxRenderDpi);
            var imageFile = pdfFile + ".jpg";
            using (var page = DrawPage(color, resolution, dpi))
            {
                page.Save(imageFile, ImageFormat.Jpeg);
                using (var thumb = new Bitmap(page, 150, 150 * page.Height / page.Width))
                    thumb.Save(pdfFile + ".thumb", ImageFormat.Jpeg);
            }

            try
            {
                using (var document = new PdfDocument())
                {
                    var pdfPage = document.AddPage();
                    pdfPage.Width = XUnit.FromMillimeter(210);
                    pdfPage.Height = XUnit.FromMillimeter(297);
                    using (var gfx = XGraphics.FromPdfPage(pdfPage))
                    using (var image = XImage.FromFile(imageFile))
                        gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                    document.Save(pdfFile);
                }
            }
            finally
            {
                File.Delete(imageFile);
            }
        }

        /// <summary>An A4 page at dpi, with a coloured header and the scan settings.</summary>
        private static Bitmap DrawPage(int color, int resolution, int dpi)
        {
            var bitmap = new Bitmap(dpi * 827 / 100, dpi * 1169 / 100, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 20))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.SteelBlue, 0, 0, bitmap.Width, bitmap.Height / 10);
                g.FillEllipse(Brushes.IndianRed, bitmap.Width * 6 / 10, bitmap.Height * 2 / 10,
                    bitmap.Width / 4, bitmap.Width / 4);
                g.DrawString("TwainScan", font, Brushes.White, dpi / 2, dpi / 4);
                var mode = color == 0 ? "black and white" : color == 1 ? "gray" : "colour";
                g.DrawString($"{mode}, {resolution} dpi", font, Brushes.Black, dpi / 2, bitmap.Height * 2 / 10);
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), font, Brushes.Black,
                    dpi / 2, bitmap.Height * 2 / 10 + dpi / 2);
            }
            if (color < 2)
                ToGray(bitmap, color == 0);
            return bitmap;
        }

        /// <summary>Turns each pixel gray, or black or white when blackAndWhite.</summary>
        private static void ToGray(Bitmap bitmap, bool blackAndWhite)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            for (var y = 0; y < data.Height; y++)
            {
                for (var x = 0; x < data.Width; x++)
                {
                    var i = y * data.Stride + x * 3;
                    var gray = (bytes[i] * 114 + bytes[i + 1] * 587 + bytes[i + 2] * 299) / 1000;
                    if (blackAndWhite)
                        gray = gray < 160 ? 0 : 255;
                    bytes[i] = bytes[i + 1] = bytes[i + 2] = (byte)gray;
                }
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
        }
    }
}
