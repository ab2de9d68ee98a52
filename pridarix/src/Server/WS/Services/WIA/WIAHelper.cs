/*
 * Creates uniquely named empty temp files for scan output and maps image extensions to MIME types.
 * A name is built from a fixed prefix, the current date and time, an optional batch number and a
 * suffix. The file is created at once so that the name is reserved.
 */
using System;
using System.IO;

namespace pridarix.Server.WS.Services.WIA
{
    public static class WIAHelper
    {
        public static string LastUsedScanner { get; set; }

        #region Temp File
        public static string GetTempPdfFileName()
        {
            // Batch 0 and an empty suffix leave only the date and time in the name.
            return GetTempFileName(".pdf", 0, "");
        }
        public static string GetTempFileName(Belmeto.Wia.WiaImageFormat imageFormat, int batchId, string fileNameSuffix)
        {
            if (imageFormat == null) throw new ArgumentNullException("imageFormat");

            string extension = imageFormat.Extension;

            return GetTempFileName(extension, batchId, fileNameSuffix);
        }
        public static string GetTempFileName(string fileExtension, int batchId, string fileNameSuffix)
        {
            string tempPath = ScannerServiceBase.GetTempDirectory();

            // Batch 0 adds nothing. Batch 7 adds '-7', which sits between the date and the time as
            // a quoted literal in the format string.
            string batchIdStr = batchId == 0 ? string.Empty : string.Format("-{0}", batchId);

            long ticks = DateTime.Now.Ticks;
            string fileBaseName = "wia" + DateTime.Now.ToString("-yyyyMMdd\"" + batchIdStr + "\"-HHmmss") + (fileNameSuffix ?? string.Empty);

            bool first = true;
            int errorCount = 0;
            // The first pass tries the plain name. Once that exists, later passes append '-' and
            // the tick count, adding one tick for each further collision. A failed create retries
            // the same path, and the eleventh failure throws IOException.
            for (; ; )
            {
                //wiaYYYYmmdd-HHMMSS{ticks}.wia
                string fullPath = Path.Combine(tempPath, fileBaseName + (first ? string.Empty : ticks.ToString()) + fileExtension);
                if (!File.Exists(fullPath))
                {
                    //create file (so that no other thread will use it :)
                    try
                    {
                        File.WriteAllBytes(fullPath, new byte[0]);
                        return fullPath;
                    }
                    catch(Exception ex)
                    {
                        errorCount++;
                        Log.Debug(string.Format("Temp file create error(n:{0}): {1}", errorCount, ex.Message));
                        if (errorCount > 10) throw new IOException("Can not create temp file! (" + ex.Message + ")");
                        continue;
                    }
                }
                if (first)
                {
                    fileBaseName += "-"; //milliseconds are not enough
                    first = false;
                }
                else
                {
                    //if - wierd as it is, the previous file that was created has been deleted still the same ticks during the loop
                    ticks++;
                }
            }
        }
        public static string MimeFromExtension(string extension)
        {
            // Matching is exact and case-sensitive, so '.JPG', '.jpeg' and '.tif' all throw.
            if (extension == ".bmp") return "image/bmp";
            if (extension == ".gif") return "image/gif";
            if (extension == ".jpg") return "image/jpeg";
            if (extension == ".png") return "image/png";
            if (extension == ".tiff") return "image/tiff";
            throw new Exception("Filename extension is not supported!");
        }
        #endregion

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("WIAHelper");
    }
}
