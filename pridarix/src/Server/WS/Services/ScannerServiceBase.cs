/*
 * Provides the shared temporary folder used by scanner-related services, plus base parameter
 * classes that upload and scan requests share.
 */
using System;
using System.IO;
using pridarix.Common;
using pridarix.Common.Converter;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    internal class ScannerServiceBase
    {
        public static string GetTempDirectory()
        {
            // With a user temp path of C:\Temp\ the result is C:\Temp\pridarix. The folder is
            // created on first use, so callers such as GCService can list or write to it directly.
            string tempDir = Path.GetTempPath();
            string pridarix = Path.Combine(tempDir, "pridarix");
            if(!Directory.Exists(pridarix))
                Directory.CreateDirectory(pridarix);

            return pridarix;
        }

        internal class UploadParamsBase
        {
            [JsonProperty("serverPath")]
            [JsonConverter(typeof(StrictConverter))]
            public string ServerPath { get; set; }

            [JsonProperty("tenant")]
            [JsonConverter(typeof(StrictConverter))]
            public string Tenant { get; set; }

            [JsonProperty("proproot")]
            [JsonConverter(typeof(StrictConverter))]
            public string PropRoot { get; set; }

            /// <summary>
            /// Fields tagged with protocol version 1.1 sit beside the older fields in the same
            /// class; every field of this class goes through StrictConverter when read from JSON.
            /// </summary>
            [ProtocolVersion("1.1")]
            [JsonProperty("transportUID")]
            [JsonConverter(typeof(StrictConverter))]
            public string TransportUID { get; set; }

            [ProtocolVersion("1.1")]
            [JsonProperty("preferredUploadIndex")]
            [JsonConverter(typeof(StrictConverter))]
            public int? PreferredUploadIndex { get; set; }
        }

        internal class ScannerParamsBase : UploadParamsBase
        {
            [ProtocolVersion("1.1")]
            [JsonProperty("clientVersion")]
            public Version ClientVersion { get; set; }
            
        }
    }
}
