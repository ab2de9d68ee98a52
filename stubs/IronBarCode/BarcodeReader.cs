// Stand-in for the commercial IronBarCode.dll: BarcodeReader.ReadBarcodesMultiThreaded, handing
// the decoding of each image file to ZXing.Net.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;

namespace IronBarCode
{
    public static class BarcodeReader
    {
        private static readonly BarcodeFormat[] OneDimensional =
        {
            BarcodeFormat.CODABAR, BarcodeFormat.CODE_39, BarcodeFormat.CODE_93, BarcodeFormat.CODE_128,
            BarcodeFormat.EAN_8, BarcodeFormat.EAN_13, BarcodeFormat.ITF, BarcodeFormat.UPC_A,
            BarcodeFormat.UPC_E, BarcodeFormat.MSI, BarcodeFormat.PLESSEY, BarcodeFormat.RSS_14,
            BarcodeFormat.RSS_EXPANDED, BarcodeFormat.IMB
        };

        private static readonly BarcodeFormat[] TwoDimensional =
        {
            BarcodeFormat.AZTEC, BarcodeFormat.DATA_MATRIX, BarcodeFormat.MAXICODE, BarcodeFormat.PDF_417,
            BarcodeFormat.QR_CODE
        };

        private static readonly Dictionary<BarcodeEncoding, BarcodeFormat[]> Formats =
            new Dictionary<BarcodeEncoding, BarcodeFormat[]>
            {
                { BarcodeEncoding.AllOneDimensional, OneDimensional },
                { BarcodeEncoding.AllTwoDimensional, TwoDimensional },
                { BarcodeEncoding.Codabar, new[] { BarcodeFormat.CODABAR } },
                { BarcodeEncoding.Code39, new[] { BarcodeFormat.CODE_39 } },
                { BarcodeEncoding.Code93, new[] { BarcodeFormat.CODE_93 } },
                { BarcodeEncoding.Code128, new[] { BarcodeFormat.CODE_128 } },
                { BarcodeEncoding.EAN8, new[] { BarcodeFormat.EAN_8 } },
                { BarcodeEncoding.EAN13, new[] { BarcodeFormat.EAN_13 } },
                { BarcodeEncoding.ITF, new[] { BarcodeFormat.ITF } },
                { BarcodeEncoding.UPCA, new[] { BarcodeFormat.UPC_A } },
                { BarcodeEncoding.UPCE, new[] { BarcodeFormat.UPC_E } },
                { BarcodeEncoding.MSI, new[] { BarcodeFormat.MSI } },
                { BarcodeEncoding.Plessey, new[] { BarcodeFormat.PLESSEY } },
                { BarcodeEncoding.Databar, new[] { BarcodeFormat.RSS_14, BarcodeFormat.RSS_EXPANDED } },
                { BarcodeEncoding.Rss14, new[] { BarcodeFormat.RSS_14 } },
                { BarcodeEncoding.PDF417, new[] { BarcodeFormat.PDF_417 } },
                { BarcodeEncoding.Aztec, new[] { BarcodeFormat.AZTEC } },
                { BarcodeEncoding.DataMatrix, new[] { BarcodeFormat.DATA_MATRIX } },
                { BarcodeEncoding.MaxiCode, new[] { BarcodeFormat.MAXICODE } },
                { BarcodeEncoding.QRCode, new[] { BarcodeFormat.QR_CODE } },
                { BarcodeEncoding.IntelligentMail, new[] { BarcodeFormat.IMB } }
            };

        /// <summary>
        /// Decodes every file (several barcodes per image) in parallel and returns the barcodes of
        /// the requested kinds in file order. Rotation above Low lets ZXing try rotated images,
        /// image correction above None (or tryHarder) makes it try harder.
        /// </summary>
        public static PagedBarcodeResult[] ReadBarcodesMultiThreaded(string[] files, BarcodeEncoding encoding,
            bool tryHarder, BarcodeRotationCorrection rotation, BarcodeImageCorrection imageCorrection)
        {
            var possibleFormats = encoding == BarcodeEncoding.All
                ? null
                : Formats.Where(f => (encoding & f.Key) == f.Key).SelectMany(f => f.Value).Distinct().ToList();

            // Every image-correction level above None and every rotation level above Low come down
            // to ZXing's single TryHarder and AutoRotate switches, so Medium, High and Extreme
            // rotation act alike here, unlike IronBarCode's graded corrections.
            return files
                .Select((file, index) => new { file, page = index + 1 })
                .AsParallel().AsOrdered()
                .SelectMany(f => Decode(f.file, f.page, possibleFormats,
                    tryHarder || imageCorrection != BarcodeImageCorrection.None,
                    rotation != BarcodeRotationCorrection.Low))
                .ToArray();
        }

        private static IEnumerable<PagedBarcodeResult> Decode(string file, int page,
            IList<BarcodeFormat> possibleFormats, bool tryHarder, bool autoRotate)
        {
            var reader = new ZXing.BarcodeReader { AutoRotate = autoRotate };
            reader.Options.PossibleFormats = possibleFormats;
            reader.Options.TryHarder = tryHarder;
            using (var bitmap = new Bitmap(file))
            {
                var results = reader.DecodeMultiple(bitmap) ?? new Result[0];
                return results
                    .Select(r => new PagedBarcodeResult(ToEncoding(r.BarcodeFormat), r.Text, page))
                    .ToArray();
            }
        }

        /// <summary>ZXing's format as a single flag; a format without one gives All (0).</summary>
        private static BarcodeEncoding ToEncoding(BarcodeFormat format)
        {
            if (format == BarcodeFormat.RSS_EXPANDED)
                return BarcodeEncoding.Databar;
            return Formats
                .Where(f => f.Value.Length == 1 && f.Value[0] == format)
                .Select(f => f.Key)
                .FirstOrDefault();
        }
    }
}
