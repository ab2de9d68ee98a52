/*
 * Reads a scanned file from the temp folder and returns its contents as base64 text, optionally as
 * a data URI. The constructor resolves the requested name against the temp folder and checks that
 * the file exists. Run then only has to check the size and encode the file.
 */
using System;
using System.IO;
using System.Text;
using Dms.Common.CSProtocol;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services.WIA
{
    class WIAGetFileService : Dms.Common.CSProtocol.WS.IMessageService
    {
        private string _fullPath;

        public WIAGetFileService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            if (string.IsNullOrEmpty(args.TempFileName)) throw new ArgumentNullException("TempFileName");

            _fullPath = ResolveTempFilePath(args.TempFileName);
            if(!File.Exists(_fullPath)) throw new Exception("File does not exist!");

            this.Args = args;
        }

        /// <summary>
        /// Returns the absolute path of fileName inside the temp folder, or throws when the
        /// resolved path lands outside it. An empty temp directory setting falls back to the
        /// working directory. Absolute names and '..' segments are normalized before the check, so
        /// 'a\..\..\x.jpg' is rejected.
        /// </summary>
        internal static string ResolveTempFilePath(string fileName)
        {
            string tempDir = ScannerServiceBase.GetTempDirectory();
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(tempDir) ? "." : tempDir);
            // The page sends Windows names: a backslash separates folders here too (a no-op on Windows).
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName.Replace('\\', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as 'C:\Temp2\x.jpg' from passing for the
            // base 'C:\Temp'. The comparison ignores case.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid file name!");
            return fullPath;
        }

        internal Params Args { get; private set; }

        #region IMessageService Members

        public ResponseBaseMessage Run()
        {
            FileInfo fi = new FileInfo(_fullPath);
            // Files over 100 MiB (104,857,600 bytes) are refused before any bytes are read.
            if (fi.Length > 100 * 1024 * 1024) throw new Exception("File too big!");

            StringBuilder sb = new StringBuilder();

            if (Args.UseDataUri)
            {
                // An unsupported extension throws here, before the file is read.
                string mime = WIAHelper.MimeFromExtension(fi.Extension);
                sb.Append("data:" + mime + ";base64,");
            }
            //base64 {
            byte[] data = File.ReadAllBytes(fi.FullName);
            // Base64 makes the text a third longer than the data; for example, 3,000 bytes become
            // 4,000 characters. DataSize counts these characters plus any data URI prefix, while
            // FileSize is the raw byte count.
            sb.Append(Convert.ToBase64String(data));
            //} base64

            Response response = new Response
            {
                TempFileName = Args.TempFileName,
                Data = sb.ToString(),
                FileSize = data.Length,
                DataSize = sb.ToString().Length
            };
            return response;
        }
        #endregion

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }

            [JsonProperty("useDataUri")]
            public bool UseDataUri { get; set; }
        }
        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }

            [JsonProperty("data")]
            public string Data { get; set; }

            [JsonProperty("fileSize")]
            public int FileSize { get; set; }

            [JsonProperty("dataSize")]
            public int DataSize { get; set; }
        }
        #endregion
    }
}
