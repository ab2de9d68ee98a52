/*
 * Uploads a scanned temp file to the web server's upload endpoint and reports the upload id the
 * server assigns. The constructor confines the file name to the temp folder and checks that the
 * file exists. When no server path is given, it also checks that a server URL is known. Run
 * applies any tenant override to the client session and builds the query and form values. It then
 * sends the file through Helper.UploadFileEx and maps the server's JSON answer to the response.
 * Client must be set before Run.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Dms.Common.Server;
using pridarix.Server.WS.Services.TwainScan;
using static pridarix.Server.WS.Services.TwainScan.ScanService;
using pridarix.Server.WS.Services.TwainScan.ntclscan;
using pridarix.Utilities;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services.WIA
{
    class WIAUploadFileService : Dms.Common.CSProtocol.WS.IMessageService, IMessageServiceEx
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("WIAUploadFileService");
        private string _fullPath;

        public WIAUploadFileService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            if (string.IsNullOrEmpty(args.TempFileName)) throw new ArgumentNullException("TempFileName");

            _fullPath = ResolveTempFilePath(args.TempFileName);
            if(!File.Exists(_fullPath)) throw new Exception("File does not exist!");

            this.Args = args;

            // Without a ServerPath, a missing best server URL fails the request here rather than
            // during the upload.
            if (this.Args.ServerPath == null)
            {
                if (Address.Instance.BestServerUrl == null) throw new Exception("Server Url can not be determined! (Reload Main Page)");
            }
        }

        /// <summary>
        /// Follows the same rules as WIAGetFileService.ResolveTempFilePath. The resolved path must
        /// stay inside the temp folder, checked against a base with a trailing separator and with
        /// case ignored.
        /// </summary>
        private static string ResolveTempFilePath(string fileName)
        {
            string tempDir = ScannerServiceBase.GetTempDirectory();
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(tempDir) ? "." : tempDir);
            // The page sends Windows names: a backslash separates folders here too (a no-op on Windows).
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName.Replace('\\', Path.DirectorySeparatorChar)));
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid file name!");
            return fullPath;
        }

        internal Params Args { get; private set; }

        public IClient Client { get; set; }

        #region IMessageService Members

        public ResponseBaseMessage Run()
        {
            FileInfo fi = new FileInfo(_fullPath);

            if (this.Args.Tenant != null)
            {
                // Set before the URL is built, because the page URL is built from the session's
                // tenant.
                Client.SessionData.Tenant = this.Args.Tenant;
            }

            NameValueCollection get = new NameValueCollection();
            // The query carries the temp file name as sID, together with JSON=1.
            get["sID"] = Args.TempFileName;
            get["JSON"] = "1";

            NameValueCollection vars = new NameValueCollection();
            // With TransportUID 'T', an index of 2 gives 'T/2', and an index of zero or less gives
            // 'T/auto-scan'.
            if (this.Args.PreferredUploadIndex > 0)
            {
                vars["upload_id"] = string.Format("{0}/{1}", this.Args.TransportUID, this.Args.PreferredUploadIndex);
            }
            else
            {
                vars["upload_id"] = this.Args.TransportUID + "/auto-scan";
            }
            
            // A fresh cookie container is used for each upload, so no cookies carry over between
            // requests.
            CookieContainer cc = new CookieContainer();

            string serverFeederUrl = Address.Instance.GetPageUriBuilder("/ajax/k4/upload.ajax.php", Client.SessionData.Tenant, this.Args.ServerPath)
                ?.Uri.ToString();
            
            Log.Debug("Server path: " + serverFeederUrl);

            // A null URL from the builder ends the request with an exception.
            if (serverFeederUrl == null) throw new Exception("serverPath can not be determined!??");
            string fileContentType = Mime.GetMimeType(Path.GetExtension(_fullPath));
            string uploadResult = Helper.UploadFileEx(_fullPath, serverFeederUrl, "nhtml_files_file1", fileContentType,
                 get, vars, cc);

            Log.Debug("Upload Result: " + uploadResult);

            // On failure the response carries the server's error text. On success the upload id
            // and size are copied only when the server sent a data block.
            UploadResultType result = JsonConvert.DeserializeObject<UploadResultType>(uploadResult);
            Response response = new Response();
            if (!result.Success)
            {
                response.Success = false;
                response.ErrorMessage = result.Error;
            }
            else
            {
                response.TempFileName = Args.TempFileName;
                if (result.Data != null)
                {
                    response.UploadId = result.Data.ResultingUploadId;
                    response.FileSize = result.Data.Size;
                }
            }
            return response;
        }

        #endregion

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params : ScannerServiceBase.UploadParamsBase
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }
        }
        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }

            [JsonProperty("uploadId")]
            public string UploadId { get; set; }

            [JsonProperty("fileSize")]
            public int? FileSize { get; set; }
        }

        #endregion
    }
}
