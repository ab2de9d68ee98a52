/*
 * Runs a scan request through either a registered simulator or a real WIA device, and reports the
 * saved files along with any errors. The constructor picks the path: a device id that names a
 * simulator keeps that instance, and otherwise the scanner settings are built from the request.
 * Run dispatches to RunExternal or RunWia, which both append to the shared error list, and then
 * folds those errors into the response. CommandId must be set before Run, because it numbers the
 * temp files and is passed to the simulated run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dms.Common.CSProtocol.WS;
using pridarix.Server.WS.Services.WIA.Simulation;
using Newtonsoft.Json;
using Belmeto.Wia;
using Belmeto.Wia.Configuration;
using Belmeto.Wia.Constants;

namespace pridarix.Server.WS.Services.WIA
{
    class WIAScanService : Dms.Common.CSProtocol.WS.IMessageService, ICommandId
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("WIAScanService");

        /// <summary>
        /// Error code for failures that have no WIA code. Run uses it to prefer the description
        /// over the id.
        /// </summary>
        private const int CustomFailErrorCode = -1;
        private const int WIA_DPS_PAGES = 3096;
        private const int WIA_IPS_BRIGHTNESS = 6154;
        private const int WIA_IPS_CONTRAST = 6155;

        private readonly ScannerSettings _settings;
        private readonly IWIASimulation _simulationInstance;
        private List<string> _warnings = new List<string>();
        /// <summary>
        /// Filled by RunExternal or RunWia. Run reports success exactly when this list stays empty.
        /// </summary>
        private List<WiaError> _errors = new List<WiaError>();

        public WIAScanService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            this.Args = args;

            // Rejected before any device or simulator is touched.
            if(args.ADF && args.Flatbed) throw new Exception("Flatbed and ADF are mutually exclusive!");

            //init settings
            _simulationInstance = null;
            if (!string.IsNullOrEmpty(args.DeviceId))
            {
                _simulationInstance = WIASimulationHelper.TryCreate(args.DeviceId);
            }
            if (_simulationInstance == null)
            {
                // Built only for real devices, so it stays null on the simulator path. The source
                // is Flatbed or ADF when requested, and Auto otherwise. An Extension that matches
                // no format name falls back to JPEG.
                _settings = new ScannerSettings()
                {
                    Duplex = args.Duplex,
                    Resolution = args.Resolution,
                    SaveFormat = WiaImageFormat.FindByName(args.Extension) ?? WiaImageFormat.Jpeg,
                    Source = args.Flatbed
                        ? Belmeto.Wia.DocumentSource.Flatbed
                        : args.ADF
                            ? Belmeto.Wia.DocumentSource.Adf
                            : Belmeto.Wia.DocumentSource.Auto,
                    SlotId = args.SlotId,
                };
                _settings.ParsePaperSize(args.PageSize);
                // A missing colorType is scanned as Color.
                _settings.ParseColorFormat(args.ColorType ?? "Color");
            }
        }

        internal Params Args { get; private set; }

        #region IMessageService Members

        public Dms.Common.CSProtocol.ResponseBaseMessage Run()
        {
            List<ScannedItem> scannedItems;
            if (_simulationInstance != null)
            {
                scannedItems = RunExternal(_simulationInstance);
            }
            else
            {
                scannedItems = RunWia();
                // When NScanner.Create returns no scanner, the request ends as "Canceled" with no
                // error code.
                if (scannedItems == null)
                {
                    return new Response()
                    {
                        Success = false,
                        ErrorMessage = "Canceled"
                    };
                }
            }
            bool success = !_errors.Any();
            // Empty warning and item lists are sent as null rather than as empty arrays.
            Response response = new Response()
            {
                Success = success,
                Warnings = _warnings.Any() ? _warnings : null,
                ScannedItems = scannedItems.Any() ? scannedItems : null
            };
            if (_errors.Any())
            {
                // The first error's code is cast to uint, so the custom code -1 becomes
                // 4294967295.
                response.ErrorCode = (uint)_errors.FirstOrDefault().Code;
                // Each error contributes one line. The line uses the Id, except for custom -1
                // errors, then falls back to the Description, then to "Unknown error". For
                // example, a mapped error followed by a custom -1 error gives the mapped Id, a
                // newline, and the custom error's description.
                response.ErrorMessage = string.Join("\n", _errors.Select(e =>
                {
                    return (e.Code == CustomFailErrorCode ? null : e.Id)
                        ?? e.Description
                        ?? "Unknown error";
                }));
                response.WiaErrors = _errors;
            }

            return response;
        }

        private List<ScannedItem> RunExternal(IWIASimulation wiaSimulation)
        {
            List<ScannedItem> scannedItems = new List<ScannedItem>();
            // Any exception becomes one custom error. Pages the helper had already added to the
            // shared list are still returned.
            try
            {
                WIASimulationHelper helper = new WIASimulationHelper(wiaSimulation, this.CommandId);
                helper.Execute(scannedItems);
            }
            catch (System.Exception ex)
            {
                _errors.Add(WiaError.CreateCustom(CustomFailErrorCode, ex.Message));
                Log.Error(ex.Message, ex);
            }
            return scannedItems;
        }

        private List<ScannedItem> RunWia()
        {
            // Settings exist only when the constructor found no simulator.
            if (_settings == null) throw new ArgumentNullException("_settings", "settings can not be null in RunWia");
            NScanner scanner = NScanner.Create(Args.DeviceId);
            if (scanner == null)
                return null;

            // Used as a file name suffix, and a null value prints as empty. For example,
            // brightness 10 with no contrast gives '-B10_C'.
            string info = string.Format("-B{0}_C{1}", Args.Brightness, Args.Contrast);
            List<ScannedItem> resultItems = new List<ScannedItem>();
            try
            {
                Log.Debug(JsonConvert.SerializeObject(_settings));
                scanner.Settings = _settings;
                // Handlers are attached before Transfer, which raises them. The page count goes to
                // the device properties passed in the event. Brightness and contrast go to the
                // scanner's item properties, and each is set only when the request gave it.
                scanner.BeforeTransfer += (sender, args) =>
                {
                    if (this.Args.NumPagesToAcquireFromFeeder.HasValue)
                    {
                        args.DeviceProperties[WIA_DPS_PAGES].Value = this.Args.NumPagesToAcquireFromFeeder.Value;
                    }
                    if (Args.Brightness.HasValue)
                    {
                        scanner.ItemProperties[WIA_IPS_BRIGHTNESS].Value = this.Args.Brightness;
                    }
                    if (Args.Contrast.HasValue)
                    {
                        scanner.ItemProperties[WIA_IPS_CONTRAST].Value = this.Args.Contrast;
                    }
                };
                scanner.ImageProcessing += (sender, args) =>
                {
                };
                scanner.BeforeSave += (sender, args) =>
                {
                    // Each page gets its own pre-created empty temp file, numbered by CommandId
                    // and tagged with the brightness and contrast suffix.
                    args.FileName = WIAHelper.GetTempFileName(scanner.SaveFormat, this.CommandId, info);
                };
                scanner.ImageSaved += (sender, args) =>
                {
                    // The thumbnail is saved beside the image with its extension replaced; for
                    // example, 'scan.jpg' gives 'scan.thumb.jpg'.
                    scanner.SaveThumbnail(args.ImageFile, 120, Path.ChangeExtension(args.FileName, ".thumb.jpg"));
                    string savedFile = args.FileName;
                    Log.Debug("Scan saved to " + savedFile);

                    ScannedItem scannedItem = new ScannedItem(savedFile);
                    resultItems.Add(scannedItem);
                };

                scanner.Transfer(/*no progress*/);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM errors are caught here. Pages saved before the failure stay in the
                // result, and any other exception propagates out of Run.
                _errors.Add(ToWiaError(ex));
            }
            return resultItems;
        }

        /// <summary>
        /// WIA's documented HRESULTs give their mapped error; any other keeps its code and message.
        /// </summary>
        internal static WiaError ToWiaError(System.Runtime.InteropServices.COMException ex)
        {
            WiaError error;
            if (WiaErrorCodes.CodeMap.TryGetValue(ex.ErrorCode, out error))
            {
                // A mapped code is logged as eight hex digits together with the error's id.
                Log.Error(string.Format("{0:x8}: {1}", error.Code, error.Id), ex);
                return error;
            }
            Log.Error(ex.ErrorCode.ToString(), ex);
            return WiaError.CreateCustom(ex.ErrorCode, ex.Message);
        }
        #endregion

        /// <summary>
        /// Also serves as the batch number in temp file names; 0 leaves the batch part out.
        /// </summary>
        public int CommandId { get; set; }

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("deviceId")]
            public string DeviceId { get; set; }

            [JsonProperty("duplex")]
            public bool Duplex { get; set; }

            [JsonProperty("flatbed")]
            public bool Flatbed { get; set; }

            [JsonProperty("adf")]
            public bool ADF { get; set; }

            [JsonProperty("slotId")]
            public int SlotId { get; set; }

            [JsonProperty("colorType")]
            public string ColorType { get; set; }

            [JsonProperty("resolution")]
            public int Resolution { get; set; }

            [JsonProperty("brightness")]
            public int? Brightness { get; set; }

            [JsonProperty("contrast")]
            public int? Contrast { get; set; }

            /// <summary>
            /// These defaults apply when the request omits the property.
            /// </summary>
            [JsonProperty("quality")]
            public int Quality { get; set; } = 100;

            [JsonProperty("extension")]
            public string Extension { get; set; } = ".jpg";

            [JsonProperty("pageSize")]
            public string PageSize { get; set; }

            [JsonProperty("barcodeKeepTempImage")]
            public bool BarcodeKeepTempImage { get; set; }

            [JsonProperty("numPagesToAcquireFromFeeder")]
            public int? NumPagesToAcquireFromFeeder { get; set; }
        }
        internal class Response : Dms.Common.CSProtocol.ResponseBaseMessage
        {
            [JsonProperty("errorCode")]
            public uint ErrorCode { get; set; }

            [JsonProperty("wiaErrors")]
            public List<WiaError> WiaErrors { get; set; }

            [JsonProperty("warnings")]
            public List<string> Warnings { get; set; }

            [JsonProperty("scannedItems")]
            public List<ScannedItem> ScannedItems { get; set; }
        }
        #endregion
    }
}
