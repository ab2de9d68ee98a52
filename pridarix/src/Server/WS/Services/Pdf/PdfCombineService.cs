/*
 * Merges the temp files named in a request into one new temp PDF and answers with its name, page
 * count and size. The constructor turns each name into a full path with
 * WIAGetFileService.ResolveTempFilePath. It refuses the whole request unless every path exists.
 * Run walks the paths in order, picks AddPdf or AddImage for each, and saves the result. A failure
 * while building or saving removes the output file and passes the exception on.
 */
using System;
using System.IO;
using System.Linq;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using pridarix.Server.WS.Services.WIA;
using log4net;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace pridarix.Server.WS.Services.Pdf
{
    /// <summary>
    /// Combines scanned temp files, in the given order, into a new temp PDF: an image becomes one
    /// page of its own size, a PDF gives all its pages. The names are resolved and checked in the
    /// constructor as WIAGetFileService does.
    /// </summary>
    internal class PdfCombineService : IMessageService
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(PdfCombineService));

        private readonly string[] _fullPaths;

        public PdfCombineService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            // A null or empty list is refused before any path is resolved, so Run always has at
            // least one file to add.
            if (args.TempFileNames == null || args.TempFileNames.Length == 0) throw new Exception("No files to combine!");

            _fullPaths = args.TempFileNames.Select(WIAGetFileService.ResolveTempFilePath).ToArray();
            // One missing file fails the whole request, and the message does not say which file it
            // was.
            if (!_fullPaths.All(File.Exists)) throw new Exception("File does not exist!");

            Args = args;
        }

        internal Params Args { get; }

        public ResponseBaseMessage Run()
        {
            // The output path is taken before the try, so the catch can delete it.
            string pdfPath = WIAHelper.GetTempPdfFileName();
            int pageCount;
            try
            {
                using (var document = new PdfDocument())
                {
                    foreach (var path in _fullPaths)
                    {
                        // Only the extension decides, compared without case: "a.PDF" is imported
                        // page by page, and any other extension is treated as an image.
                        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                            AddPdf(document, path);
                        else
                            AddImage(document, path);
                    }
                    pageCount = document.PageCount;
                    // PageCount is read before the document is disposed. The page count and file
                    // size in the response describe what this Save wrote.
                    document.Save(pdfPath);
                }
            }
            catch
            {
                // GetTempPdfFileName created the file empty; do not leave it behind.
                File.Delete(pdfPath);
                throw;
            }
            // This line is reached only on success, so a failed combine is logged only by whoever
            // catches the rethrown exception.
            Log.Debug($"Combined {_fullPaths.Length} files into {pdfPath} ({pageCount} pages)");

            // Only the file name goes back, which is the same form TempFileNames takes. FileSize
            // is read from the saved file on disk.
            return new Response
            {
                TempFileName = Path.GetFileName(pdfPath),
                PageCount = pageCount,
                FileSize = new FileInfo(pdfPath).Length
            };
        }

        private static void AddPdf(PdfDocument document, string path)
        {
            // Import mode lets pages be copied into another document. The source file is closed
            // once all its pages have been added.
            using (var source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                foreach (var page in source.Pages)
                    document.AddPage(page);
            }
        }

        /// <summary>
        /// The page takes the image's size at its resolution (PointWidth, PointHeight).
        /// </summary>
        private static void AddImage(PdfDocument document, string path)
        {
            using (var image = XImage.FromFile(path))
            {
                var page = document.AddPage();
                // A point is 1/72 inch, so the size follows the image's resolution. For example,
                // 2480 x 3508 pixels at 300 dpi gives about 595 x 842 points, an A4 page.
                page.Width = XUnit.FromPoint(image.PointWidth);
                page.Height = XUnit.FromPoint(image.PointHeight);
                using (var gfx = XGraphics.FromPdfPage(page))
                    gfx.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
            }
        }

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("tempFileNames")]
            public string[] TempFileNames { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }

            [JsonProperty("pageCount")]
            public int PageCount { get; set; }

            [JsonProperty("fileSize")]
            public long FileSize { get; set; }
        }
        #endregion
    }
}
