/*
 * Selects a signing certificate for a client session and returns it as PEM text with its
 * thumbprint. Key-usage flags are validated and combined with the request options into filter
 * options, whose JSON form serves as a cache key. The last selection is kept in the client's
 * session data, and a recent selection made with the same filter is returned again without a new
 * selection. Client must be assigned before Run, which the dispatcher does for services of this
 * interface.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using pridarix.Security;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    public class SelectCertificateService : IMessageServiceEx
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(SelectCertificateService));

        public class Params
        {
            [JsonProperty("flags", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int? Flags { get; set; }

            /// <summary>
            /// Select valid certificates only. Default: False
            /// </summary>
            [JsonProperty("validOnly", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool ValidOnly { get; set; } = false;


            /// <summary>
            /// Use cache duration in time span format: [Days]:[Hours]:[Minutes]:[Seconds].[Milliseconds]
            /// </summary>
            [JsonProperty("useCache", DefaultValueHandling = DefaultValueHandling.Populate)]
            [DefaultValue("00:05:00")]
            public TimeSpan UseCache { get; set; }

            [JsonProperty("autoselect", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool Autoselect { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("certificate")]
            public string Certificate { get; set; }

            [JsonProperty("thumbprint")]
            public string Thumbprint { get; set; }
        }

        public SelectCertificateService(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            Args = args;
        }

        public Params Args { get; }

        public IClient Client { get; set; }

        public ResponseBaseMessage Run()
        {
            // check flags
            int flags = Args.Flags ?? (int) X509KeyUsageFlags.NonRepudiation;
            // Any bit outside the mask makes the masked value differ, and the request throws. For
            // example, flags 65536 masks to 0 and is rejected, while 0 passes and, per the note
            // below, means no key-usage restriction. A missing value defaults to non-repudiation.
            X509KeyUsageFlags keyUsageFlags = (X509KeyUsageFlags) (flags & 33023);
            if ((int) keyUsageFlags != flags)
            {
                throw new Exception("Invalid flags usage!");
            }

            var filterOptions = new CertStore.FilterOptions
            {
                ValidOnly = Args.ValidOnly,
                KeyUsageFlags = keyUsageFlags, // 0 == All
                MustHavePrivateKey = true,
                AutomaticSelection = Args.Autoselect
            };

            var filter = JsonConvert.SerializeObject(filterOptions);

            string userCertPem = null;
            // look for existing entry
            var lastSelectionDate = Client.SessionData.GetKeyValue<DateTime>("SelectedCertDate", DateTime.MinValue);
            var lastFilter = Client.SessionData.GetKeyValue<string>("SelectedCertFilter", null);
            var lastSelectedThumbprint = Client.SessionData.GetKeyValue<string>("SelectedCertThumbprint", null);
            Log.Debug($"SelectedCertDate={lastSelectionDate}");
            Log.Debug($"SelectedCertFilter={lastFilter}");
            Log.Debug($"Args.UseCache={Args.UseCache}");

            // Reuse needs both a fresh date and an identical filter string. With the default
            // five-minute UseCache, a selection made at 10:00 is reused by a call at 10:03 but not
            // at 10:06. With no stored date, MinValue plus the window lies in the past.
            if (lastSelectionDate + Args.UseCache > DateTime.Now && lastFilter == filter)
            {
                // On reuse the stored selection date is cleared before the PEM is read. The
                // thumbprint returned is the one read earlier from session data.
                Client.SessionData.SetKeyValue("SelectedCertDate", null);
                userCertPem = Client.SessionData.GetKeyValue<string>("SelectedCert", null);
            }

            if (userCertPem == null)
            {
                var userCert = CertificateFactory.SelectForSigning(filterOptions);

                // A null certificate from selection leaves both PEM and thumbprint null; nothing
                // is stored and the response carries nulls.
                userCertPem = userCert?.ExportPemCert();
                lastSelectedThumbprint = userCert?.Thumbprint;

                if (userCertPem != null)
                {
                    Client.SessionData.SetKeyValue("SelectedCert", userCertPem);
                    Client.SessionData.SetKeyValue("SelectedCertThumbprint", lastSelectedThumbprint);
                    Client.SessionData.SetKeyValue("SelectedCertFilter", filter);
                    Client.SessionData.SetKeyValue("SelectedCertDate", DateTime.Now);
                }
            }

            Response response = new Response
            {
                Certificate = userCertPem,
                Thumbprint = lastSelectedThumbprint
            };

            return response;
        }

    }
}
