/*
 * Routes incoming command messages to service objects. The handler reads the command name and JSON
 * body and builds the matching service, whose constructor parses and validates its parameters. It
 * then fills in a command id and the sending client for services that accept them, runs the
 * service on the calling thread and stores the result on the event arguments. Exceptions from
 * construction or Run are not caught here, so Handled stays unset in those cases.
 */
using System;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Dms.Common.CSProtocol.WS.Driver;
using pridarix.Server.WS.Services.WIA;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    internal class ServiceDispatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(ServiceDispatcher));

        public ServiceDispatcher() { }

        public void OnCommandReceived(object sender, IMessageReceivedEventArgs args)
        {
            string command = MessageHelper.GetCommand(args.Message);
            // A message without a command name is left unhandled: neither CommandResult nor
            // Handled is touched.
            if (string.IsNullOrEmpty(command))
                return;
            
            string json = MessageHelper.GetJSON(args.Message);
            var service = DispatchCore(command, json);

            ICommandId instance = service as ICommandId;
            if (instance != null)
            {
                // The id is copied only when the message carries one; otherwise the service keeps
                // its own default.
                int? commandId = MessageHelper.GetCommandId(args.Message);
                if (commandId.HasValue)
                    instance.CommandId = commandId.Value;
            }

            if (service is IMessageServiceEx instanceEx)
            {
                // Client must be set before Run, because services of this kind, such as
                // certificate selection, read session data from it.
                instanceEx.Client = args.Client;
            }
            
            // handle service
            args.CommandResult = service.Run(); // synchronous
            args.Handled = true;
        }

        private static IMessageService DispatchCore(string cmd, string json)
        {
            // Matching is exact and case-sensitive, so "scan" falls through to the unknown-command
            // exception.
            switch (cmd)
            {
                case "Scan":
                    return new TwainScan.ScanService(ParseJson<TwainScan.ScanService.Params>(json));

                case "Notify":
                    return new NotifyService(ParseJson<NotifyService.Params>(json));

                case "Echo":
                    return new EchoService(ParseJson<EchoService.Params>(json));

                case "EditAttachment":
                    return new ClientSuite.EditAttachmentService(ParseJson<ClientSuite.EditAttachmentService.Params>(json));

                case "RefreshGrid":
                    return new RefreshGridService(ParseJson<RefreshGridService.Params>(json));

                case "CSSettings":
                    return new CSSettingsService(ParseJson<CSSettingsService.Params>(json));

                case "ExecUpdate":
                    return new ExecUpdate(ParseJson<ExecUpdate.Params>(json));

                // wia services    
                case "WIADeviceList":
                    return new WIADeviceListService(ParseJson<WIADeviceListService.Params>(json));

                case "WIADeviceSettings":
                    return new WIADeviceSettingsService(ParseJson<WIADeviceSettingsService.Params>(json));

                case "WIASlotConfig":
                    return new WIASlotConfigService(ParseJson<WIASlotConfigService.Params>(json));

                case "WIARegistry":
                    return new WIARegistryService(ParseJson<WIARegistryService.Params>(json));

                case "WIAScan":
                    return new WIAScanService(ParseJson<WIAScanService.Params>(json));

                case "WIAGetFile":
                    return new WIAGetFileService(ParseJson<WIAGetFileService.Params>(json));

                case "WIAUploadFile":
                    return new WIAUploadFileService(ParseJson<WIAUploadFileService.Params>(json));

                case "WIABarcode":
                    return new WIABarcodeService(ParseJson<WIABarcodeService.Params>(json));

                case "PdfCombine":
                    return new Pdf.PdfCombineService(ParseJson<Pdf.PdfCombineService.Params>(json));

                case "GC": 
                    return new GCService(ParseJson<GCService.Params>(json));
                
                case "SelectCertificate": 
                    return new SelectCertificateService(ParseJson<SelectCertificateService.Params>(json));
            }

            // Reached for any name not listed above; the exception propagates out of the event
            // handler.
            throw new Exception($"Command {cmd} is unknown!");
        }

        private static T ParseJson<T>(string json) where T : class
        {
            // A body holding the JSON literal null yields a null parameter object. The
            // constructors of ExecUpdate, NotifyService, GCService, SelectCertificateService and
            // WIABarcodeService reject it with ArgumentNullException.
            return JsonConvert.DeserializeObject<T>(json);
        }

        private static T ParseJson<T>(IMessage message, int start) where T : class
        {
            string asString = message.Text.Substring(start);
            return JsonConvert.DeserializeObject<T>(asString);
        }
    }
}
