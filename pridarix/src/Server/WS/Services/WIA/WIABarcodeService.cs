/*
 * Reads barcodes from one scanned temp file and reports them with counts, elapsed time and the
 * name of the barcode driver used. The constructor resolves the request's file name to a full path
 * and requires that the file exist. Run therefore only has to create a reader, pass on the
 * try-harder option and parse the image.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using pridarix.Utilities.Barcode;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services.WIA 
{
    internal class WIABarcodeService : IMessageService
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(WIABarcodeService));

        [JsonObject(MemberSerialization.OptOut)]
        internal class Params 
        {
            [JsonProperty("tempFileName")]
            public string TempFileName { get; set; }

            [JsonProperty("tryHarder")]
            public bool TryHarder {  get; set; }
        }

        internal class Response : ResponseBaseMessage 
        {
            [JsonProperty("duration")]
            public TimeSpan TotalDuration { get; set;  }

            [JsonProperty("files")]
            public FileBarcodes[] Files { get; set; }

            [JsonProperty("totalBarcodeCount")]
            public int TotalBarcodeCount { get; set; }

            [JsonProperty("totalErrorCount")]
            public int TotalErrorCount { get; set; }

            [JsonProperty("driver")]
            public string Driver { get; set; }
        }

        private string _fullPath;

        public WIABarcodeService(Params args)
        {
            if (args == null) 
                throw new ArgumentNullException(nameof(args));

            // An empty name is rejected in the same way as a missing one.
            if (string.IsNullOrEmpty(args.TempFileName)) 
                throw new ArgumentNullException(nameof(args.TempFileName));

            _fullPath = WIAGetFileService.ResolveTempFilePath(args.TempFileName);
            if (!File.Exists(_fullPath))
                throw new Exception("File does not exist!");

            Args = args;
        }

        internal Params Args { get; }

        public ResponseBaseMessage Run()
        {
            var start = DateTime.UtcNow;

            var driver = BarcodeReaderFactory.CreateInstance();
            driver.TryHarder = Args.TryHarder;
            FileBarcodes fileResult = driver.ParseImage(_fullPath);
            
            Log.Debug($"Create response...");
            Response response = new Response
            {
                Driver = driver.DriverName
            };
            
            // A null parse result leaves Files null and both totals at zero, while Driver is still
            // filled in.
            if (fileResult != null)
            {
                response.Files = new[] {fileResult};
                // Files here holds only the one parsed result, so the barcode total is that file's
                // barcode count. Errors are counted only when the Errors list is present.
                response.TotalBarcodeCount = response.Files.SelectMany(f => f.Barcodes).Count();
                response.TotalErrorCount = response.Files.Where(f => f.Errors != null).SelectMany(f => f.Errors).Count();
            }
            
            // Elapsed time covers both reader creation and parsing, and it is measured in UTC so
            // that local clock changes do not skew it.
            response.TotalDuration = (DateTime.UtcNow - start);
            return response;
        }

    }
}
