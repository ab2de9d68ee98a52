/*
 * Answers a scanner list request with the composite device list from WIASimulationHelper. The list
 * is copied into a DeviceList and returned as an array under the "scanners" key.
 */
using System;
using pridarix.Server.WS.Services.WIA.Simulation;
using Newtonsoft.Json;
using Belmeto.Wia;
using Belmeto.Wia.Api;

namespace pridarix.Server.WS.Services.WIA
{
    class WIADeviceListService : Dms.Common.CSProtocol.WS.IMessageService
    {
        public WIADeviceListService(Params args)
        {
            // Null parameters are refused at construction, so Args is never null in Run.
            if (args == null) throw new ArgumentNullException("args");
            this.Args = args;
        }

        internal Params Args { get; private set; }

        #region IMessageService Members


        public Dms.Common.CSProtocol.ResponseBaseMessage Run()
        {
            var list = new DeviceList();
            // Whatever GetCompositeDeviceList yields is passed through unchanged, so an empty
            // result gives an empty "scanners" array.
            list.AddRange(WIASimulationHelper.GetCompositeDeviceList());
            Response response = new Response()
            {
                ScannerItems = list.ToArray()
            };
            return response;
        }
        #endregion

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("extended")]
            public bool Extended { get; set; }
        }
        internal class Response : Dms.Common.CSProtocol.ResponseBaseMessage
        {
            [JsonProperty("scanners")]
            public DeviceList.Item[] ScannerItems { get; set; }
        }
        #endregion
    }
}
