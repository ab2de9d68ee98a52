/*
 * Downloads one document from the server and stores it in the document folder, with metadata built
 * from the response headers. GetFile writes the body to a temp file and checks the pridarix-*
 * headers. It picks a local name from the server reference, then adds hash, login and grid entries
 * to the same header collection before SaveHeader turns that collection into metadata. Szid and
 * Uid are fixed at construction, and SetGridName must be called before GetFile for a grid name to
 * be recorded. The file gets its final name only after the metadata has been written.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using pridarix.Common;
using pridarix.Office;
using Newtonsoft.Json;
using Belmeto;
using Belmeto.Toast.Notification;

namespace pridarix.Services
{
    class DownloadFromServer
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("DownloadFromServer");
        protected string GridName { get; set; }

        internal DownloadFromServer(int szid, int uid)
        {
            Szid = szid;
            Uid = uid;
        }

        internal int Szid { get; set; }
        internal int Uid { get; set; }



        internal string GetFile(string url)
        {
            using (K2JsonWebClient client = new K2JsonWebClient())
            {
                using (TempFile tmpFile = new TempFile())
                {
                    Log.Debug("DownloadFile " + url + "...");
                    client.DownloadFile(url, tmpFile.FileName);
                    var responseHeaders = client.ResponseHeaders;
                    foreach (var hKey in responseHeaders.AllKeys)
                        Log.Debug(hKey + ": " + responseHeaders[hKey]);

                    Version version;
                    if (!Version.TryParse(responseHeaders["pridarix-version"], out version)) {
                        version = new Version(1, 0, 0, 0);
                    }

                    string errorMessage = responseHeaders["pridarix-errormessage"];
                    string fileName = responseHeaders["pridarix-name"];
                    string serverRefId = responseHeaders["pridarix-ref"];

                    // The error text is tried as a JSON string, then as Base64 of UTF-8 JSON, then
                    // used raw. Any non-empty error header aborts with CsException before the name
                    // and ref headers are checked.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        string msg;
                        try
                        {
                            msg = JsonConvert.DeserializeObject<string>(errorMessage);
                        }
                        catch
                        {
                            try
                            {
                                msg = JsonConvert.DeserializeObject<string>(Encoding.UTF8.GetString(Convert.FromBase64String(errorMessage)));
                            }
                            catch
                            {
                                msg = errorMessage;
                            }
                        }
                        throw new CsException(msg);
                    }

                    if (string.IsNullOrEmpty(fileName))
                        throw new CsException("Name header not found or empty!");

                    if (string.IsNullOrEmpty(serverRefId))
                        throw new CsException("Ref header not found or empty!");

                    // For servers below 1.1, e.g. 1.0.5, the response is parsed from the X-JSON
                    // header, or from the downloaded body when that header is empty. A
                    // ServerException from either parse ends the download.
                    if (version.CompareTo(new Version(1, 1)) < 0)
                    {
                        object response = client.ParseResponse();
                        if (response == null) {
                            // 1.0 server do not send json to stdout!
                            client.ParseResponse(tmpFile.FileName);         // parsing output (stdout) to json
                        }
                    }

                    string fileExt = Path.GetExtension(fileName);
                    // An unsupported file type only raises a notification, and processing
                    // continues.
                    if (!pridarix.Office.File.IsOfficeFile(fileName))
                    {
                        NToastBuilder toastBuilder = new NToastBuilder(NToastLogo.AppLogoOverride, "Nem támogatott fájl típus!");
                        toastBuilder.AddAttributionText(Path.GetFileName(fileName));
                        toastBuilder.Show();
                    }

                    // The local name is the server ref with the extension of the server's file
                    // name: ref 1234 and name report.docx give 1234.docx. The Path.GetFileName
                    // comparison rejects refs that carry directory parts, such as a\b.
                    string docName = Path.ChangeExtension(serverRefId, fileExt);
                    if (string.IsNullOrEmpty(docName) || docName == "." || docName == ".." || Path.GetFileName(docName) != docName)
                        throw new CsException("Invalid Ref header!");

                    string filePath = Global.XOptions.MakeDocFileName(docName);
                    // An existing document is never overwritten; the download fails instead.
                    if (System.IO.File.Exists(filePath))
                        throw new ImpossibleException("File {0} already exist!", filePath);
                    string tmpFileName = filePath + ".tmp";
                    // The body is moved next to the target under a .tmp suffix, so the target name
                    // appears only once the metadata is in place.
                    System.IO.File.Move(tmpFile.FileName, tmpFileName);
                    try {
                        // CalcHash and FixLogin must run before SaveHeader. They add the
                        // PRIDARIX-md5, szid, uid and gridname entries to the same header
                        // collection that becomes the metadata.
                        CalcHash(client.ResponseHeaders, tmpFileName);
                        FixLogin(client.ResponseHeaders, Szid, Uid);
                        SaveHeader(tmpFileName, client.ResponseHeaders, Szid, Uid);
                    }
                    catch {
                        // Else the .tmp name blocks every later download of this ref.
                        System.IO.File.Delete(tmpFileName);
                        throw;
                    }
                    // On success the .tmp file is renamed to the final name, and that full path is
                    // returned.
                    System.IO.File.Move(tmpFileName, filePath);
                    return filePath;
                }
            }
        }

        private void FixLogin(WebHeaderCollection responseHeaders, int szid, int uid) {
            responseHeaders["PRIDARIX-szid"] = szid.ToString();
            responseHeaders["PRIDARIX-uid"] = uid.ToString();
            // When no grid name has been set through SetGridName, the entry is set to null.
            responseHeaders["PRIDARIX-gridname"] = string.IsNullOrEmpty(GridName) ? null : GridName;
        }

        private void CalcHash(WebHeaderCollection responseHeaders, string fileName) {
            string hash = Tools.ComputeHash(fileName);
            // The hash is taken from the downloaded body while it sits in the .tmp file.
            responseHeaders["PRIDARIX-md5"] = hash;
        }


        private void SaveHeader(string fileName, WebHeaderCollection responseHeaders, int szid, int uid) {
            // Metadata is built from the whole header collection, including the entries added by
            // CalcHash and FixLogin, and is written for the .tmp file.
            MetaDataList m = MetaDataList.Create(responseHeaders);
            MetaData.Write(fileName, m);
        }


        public void SetGridName(string gridName) {
            GridName = gridName;
        }
    }
}
