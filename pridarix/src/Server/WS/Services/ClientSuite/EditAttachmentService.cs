/*
 * Handles a request to open an attachment for editing. The constructor checks the deserialized
 * Params. Run passes the ids, the grid name and the URL to DownloadFromServer and returns the file
 * name that GetFile gives back.
 */
using System;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using pridarix.Services;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services.ClientSuite
{
    /// <summary>
    /// Downloads an attachment into the work folder with its metadata; the Detector then opens it
    /// and puts it back when Office lets it go.
    /// </summary>
    internal class EditAttachmentService : IMessageService
    {
        public EditAttachmentService(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            // An empty URL is refused as well as a null one, and both report the Url parameter
            // name.
            if (string.IsNullOrEmpty(args.Url))
                throw new ArgumentNullException(nameof(Params.Url));
            Args = args;
        }

        public Params Args { get; }

        public ResponseBaseMessage Run()
        {
            var download = new DownloadFromServer(Args.Szid, Args.Uid);
            // The grid name is set before GetFile, so the download already has it when the file is
            // fetched.
            download.SetGridName(Args.GridName);
            return new Response { FileName = download.GetFile(Args.Url) };
        }

        /// <summary>
        /// OptIn: only members marked JsonProperty are read from the message. Szid and Uid are not
        /// checked and stay 0 if the message leaves them out.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("szid")]
            public int Szid { get; set; }

            [JsonProperty("uid")]
            public int Uid { get; set; }

            [JsonProperty("gridName")]
            public string GridName { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }
    }
}
