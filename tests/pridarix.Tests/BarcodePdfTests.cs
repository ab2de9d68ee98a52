/*
 * Tests that send barcode and PDF commands through Dispatch and read back the JSON replies, or the
 * exception message when a request is refused. Inputs are PNG and PDF files written to the scanner
 * temp folder, and the JSON names them by file name only. WithDriver sets the registry's
 * BarcodeDriver, makes the config singleton read it again, runs the action and then restores the
 * previous value. InProgramFolder sets AssemblyHelper.EntryAssembly to this assembly for the
 * length of a call. The remaining tests check how BarcodeType maps to ZXing and IronBarcode values
 * and how SVG path data is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Belmeto.Configuration.Application;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using pridarix.Server.WS.Services;
using pridarix.Setup;
using pridarix.Utilities.Barcode;
using Xunit;
using static pridarix.Tests.TestSupport;
using ZXing;

namespace pridarix.Tests
{
    public class BarcodePdfTests : IDisposable
    {
        /// <summary>
        /// Every image and PDF is saved here, and the commands receive only the bare name.
        /// </summary>
        private readonly string _dir = ScannerServiceBase.GetTempDirectory();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own prefix and Dispose
        /// deletes only that test's files. The "N" format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string _prefix = "t" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Only prefixed files are removed here, and the combined wia-… output does not match,
            // which is why the PdfCombine test deletes it itself.
            foreach (var file in Directory.GetFiles(_dir, _prefix + "*"))
                File.Delete(file);
        }

        [Fact]
        public void WIABarcodeWithZXingReadsBothCodes()
        {
            // Doubled braces in the interpolated string produce literal JSON braces. Driver 0
            // selects ZXing, as FactoryFollowsTheRegistry confirms.
            var reply = WithDriver(0, () => Dispatch($"WIABarcode {{\"tempFileName\":\"{Image(800, 600, true)}\"}}"));
            Assert.Equal("ZXing", (string)reply["driver"]);
            Assert.Equal(2, (int)reply["totalBarcodeCount"]);
            var file = reply["files"][0];
            Assert.Equal("800, 600", (string)file["imageSize"]);
            // The codes are sorted before comparing because the test does not fix the order in
            // which the reader reports them.
            Assert.Equal(new[] { "CODE_128 PRX-128", "QR_CODE pridarix-qr" },
                file["barcodes"].Select(b => $"{b["format"]} {b["text"]}").OrderBy(s => s));
            // Each barcode's outline comes as SVG path data, which begins with "M " whenever there
            // are at least two points (see SvgPathJoinsThePointsAndClosesAShape).
            Assert.All(file["barcodes"], b => Assert.StartsWith("M ", (string)b["d"]));
        }

        [Fact]
        public void WIABarcodeOnAPageWithoutCodesFindsNone()
        {
            // A page with no codes gives zero counts and no errors array at all, rather than an
            // empty one.
            var reply = WithDriver(0, () => Dispatch($"WIABarcode {{\"tempFileName\":\"{Image(400, 300, false)}\"}}"));
            Assert.Equal(0, (int)reply["totalBarcodeCount"]);
            Assert.Equal(0, (int)reply["totalErrorCount"]);
            Assert.Null(reply["files"][0]["errors"]);
        }

        [Fact]
        public void WIABarcodeWithIronBarCodeFindsTheQrCode()
        {
            // The image is the same one that gives ZXing two codes, yet this driver is expected to
            // report exactly one, the QR code.
            var reply = WithDriver(1, () => Dispatch($"WIABarcode {{\"tempFileName\":\"{Image(800, 600, true)}\"}}"));
            Assert.Equal("IronBarcode", (string)reply["driver"]);
            var code = Assert.Single(reply["files"][0]["barcodes"]);
            Assert.Equal("QR_CODE pridarix-qr", $"{code["format"]} {code["text"]}");
        }

        [Fact]
        public void PdfCombineWritesThePagesInOrderAndWIAGetFileReturnsIt()
        {
            var pdf = _prefix + ".pdf";
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.AddPage();
                document.Save(Path.Combine(_dir, pdf));
            }
            // The inputs are an image, the two-page PDF and another image, so the output has 1 + 2
            // + 1 = 4 pages. Widths follow the order: 800 points for 800 pixels at 72 dpi, 595
            // twice for the PdfSharp default pages, then 300.
            var reply = Dispatch($"PdfCombine {{\"tempFileNames\":[\"{Image(800, 600, false)}\",\"{pdf}\",\"{Image(300, 500, false)}\"]}}");
            var name = (string)reply["tempFileName"];
            try
            {
                // The output name must be "wia-", eight digits, "-", six digits, an optional "-n"
                // counter, then ".pdf".
                Assert.Matches(@"^wia-\d{8}-\d{6}(-\d+)?\.pdf$", name);
                Assert.Equal(4, (int)reply["pageCount"]);
                // An image page takes the image's size (72 dpi when the file gives none).
                using (var combined = PdfReader.Open(Path.Combine(_dir, name), PdfDocumentOpenMode.Import))
                    Assert.Equal(new[] { 800.0, 595, 595, 300 }, combined.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
                // The size that WIAGetFile reports for the combined file must equal the fileSize
                // in the PdfCombine reply.
                var file = Dispatch($"WIAGetFile {{\"tempFileName\":\"{name}\"}}");
                Assert.Equal((long)reply["fileSize"], (long)file["fileSize"]);
            }
            finally
            {
                // The output name lacks _prefix, so Dispose would not find it; this deletes it
                // even when an assertion fails.
                File.Delete(Path.Combine(_dir, name));
            }
        }

        [Theory]
        [InlineData("WIABarcode {\"tempFileName\":\"missing-b1.png\"}", "File does not exist!")]
        [InlineData("WIABarcode {\"tempFileName\":\"../x.png\"}", "Invalid file name!")]
        [InlineData("PdfCombine {\"tempFileNames\":[\"missing-b1.png\"]}", "File does not exist!")]
        [InlineData("PdfCombine {\"tempFileNames\":[\"../x.png\"]}", "Invalid file name!")]
        [InlineData("PdfCombine {\"tempFileNames\":[]}", "No files to combine!")]
        [InlineData("PdfCombine {}", "No files to combine!")]
        public void BadRequestsAreRefused(string message, string error)
        {
            // Any exception type passes, and only its message is compared. A name containing "../"
            // is refused as invalid, while a missing file is refused as not existing. An empty
            // array and an absent key give the same error.
            Assert.Equal(error, Assert.ThrowsAny<Exception>(() => Dispatch(message)).Message);
        }

        /// <summary>
        /// Supplies one theory case per BarcodeType name.
        /// </summary>
        public static IEnumerable<object[]> BarcodeTypeNames =>
            Enum.GetNames(typeof(BarcodeType)).Select(name => new object[] { name });

        [Theory]
        [MemberData(nameof(BarcodeTypeNames))]
        public void BarcodeTypeEqualsZXingAndRoundTripsThroughIronBarCode(string name)
        {
            var type = (BarcodeType)Enum.Parse(typeof(BarcodeType), name);
            // Enum.Parse throws when ZXing's BarcodeFormat has no member with that name, so every
            // BarcodeType must exist there and have the same number.
            Assert.Equal((int)Enum.Parse(typeof(BarcodeFormat), name), (int)type);
            var iron = InProgramFolder(() => new IronBarcodeReader());
            // Converting to the IronBarcode value and back must return the original type.
            Assert.Equal(type, iron.ConvertFromDriverFormat(iron.ConvertToDriverFormat(type)));
        }

        [Theory]
        [InlineData(BarcodeType.QR_CODE, 524288)]
        [InlineData(BarcodeType.CODE_128, 32)]
        [InlineData(BarcodeType.IMB, 1048576)]
        [InlineData(BarcodeType.QR_CODE | BarcodeType.CODE_128, 524288 | 32)]
        [InlineData((BarcodeType)0, 8192)] // Databar has no BarcodeType
        public void IronBarCodeFlagsConvertBothWays(BarcodeType type, int driverValue)
        {
            var iron = InProgramFolder(() => new IronBarcodeReader());
            // Driver values are bit flags, so QR_CODE | CODE_128 must map from 524288 | 32 =
            // 524320, and 8192 maps to no type at all (0).
            Assert.Equal(type, iron.ConvertFromDriverFormat(driverValue));
            // Enum.IsDefined is false for a combined value that no single member has, so the
            // combined case is checked in one direction only.
            if (Enum.IsDefined(typeof(BarcodeType), type))
                Assert.Equal(driverValue, iron.ConvertToDriverFormat(type));
        }

        [Theory]
        [InlineData(new float[] { 1, 2 }, null)]
        [InlineData(new float[] { 1, 2, 3, 4 }, "M 1,2 3,4")]
        [InlineData(new float[] { 1, 2, 3, 4, 5, 6 }, "M 1,2 3,4 5,6 Z")]
        public void SvgPathJoinsThePointsAndClosesAShape(float[] xy, string expected)
        {
            // Consecutive pairs of the array become points, so { 1, 2, 3, 4 } gives (1,2) and
            // (3,4), which yield "M 1,2 3,4". A single point gives null, and three points add the
            // closing " Z".
            var points = Enumerable.Range(0, xy.Length / 2).Select(i => new ResultPoint(xy[2 * i], xy[2 * i + 1])).ToArray();
            Assert.Equal(expected, new ZXingBarcodeReader().SvgPathData(points));
        }

        [Theory]
        [InlineData(0, typeof(ZXingBarcodeReader))]
        [InlineData(1, typeof(IronBarcodeReader))]
        public void FactoryFollowsTheRegistry(int driver, Type expected)
        {
            // The factory method group is passed as the Func, so CreateInstance runs under the
            // chosen driver with the entry assembly set.
            Assert.IsType(expected, WithDriver(driver, BarcodeReaderFactory.CreateInstance));
        }

        /// <summary>With BarcodeDriver set in the registry and read again; put back after.</summary>
        private static T WithDriver<T>(int driver, Func<T> action)
        {
            // Registry.GetValue and SetValue take a full key name that starts with the hive.
            const string key = @"HKEY_CURRENT_USER\" + ConfigHelper.ConfigRoot;
            // This is null when the value or the key is absent, which the finally block uses to
            // decide whether to delete the value.
            var old = Registry.GetValue(key, "BarcodeDriver", null);
            Registry.SetValue(key, "BarcodeDriver", driver, RegistryValueKind.DWord);
            try
            {
                // Without this re-read the singleton would keep the driver it had already loaded.
                ScanRegConfig.Instance.ReadConfig();
                return InProgramFolder(action);
            }
            finally
            {
                // A changed setting saves itself.
                ScanRegConfig.Instance.BarcodeDriver = (BarcodeDriver)(int)(old ?? 0);
                // When no value existed before, the save above has just written 0, so the value is
                // deleted to restore its absence; passing false means a missing value does not
                // throw.
                if (old == null)
                    using (var config = Registry.CurrentUser.OpenSubKey(ConfigHelper.ConfigRoot, true))
                        config.DeleteValue("BarcodeDriver", false);
            }
        }

        /// <summary>The runner's domain has no entry assembly: this one, beside IronBarCode.dll.</summary>
        private static T InProgramFolder<T>(Func<T> action)
        {
            // The previous entry assembly is restored in finally, even when the action throws.
            var old = AssemblyHelper.EntryAssembly;
            AssemblyHelper.EntryAssembly = typeof(BarcodePdfTests).Assembly;
            try
            {
                return action();
            }
            finally
            {
                AssemblyHelper.EntryAssembly = old;
            }
        }

        /// <summary>A white PNG in the scanner temp folder, with a QR code and a CODE_128 when asked.</summary>
        private string Image(int width, int height, bool codes)
        {
            // The name starts with the test's prefix so that Dispose finds the file, and the GUID
            // keeps two images in one test apart.
            var name = $"{_prefix}-{Guid.NewGuid():N}.png";
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    if (codes)
                    {
                        // Each code is drawn at 400×300, with the QR code at the top left and the
                        // CODE_128 at (400, 300), so both fit only on a page of at least 800×600.
                        var options = new ZXing.Common.EncodingOptions { Width = 400, Height = 300 };
                        g.DrawImage(new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = options }.Write("pridarix-qr"), 0, 0);
                        g.DrawImage(new BarcodeWriter { Format = BarcodeFormat.CODE_128, Options = options }.Write("PRX-128"), 400, 300);
                    }
                }
                bitmap.Save(Path.Combine(_dir, name), ImageFormat.Png);
            }
            return name;
        }

    }
}
