/*
 * Returns connection details for one scanner by always connecting to it. It skips both the cache
 * and the simulator check that the device settings service uses. If the device cannot be
 * connected, Run throws.
 */
using System;
using Dms.Common.CSProtocol;
using pridarix.Server.WS.Services.WIA.Simulation;
using Newtonsoft.Json;
using Belmeto.Wia.Api;

namespace pridarix.Server.WS.Services.WIA
{
    class WIASlotConfigService : Dms.Common.CSProtocol.WS.IMessageService
    {
        public WIASlotConfigService(Params args)
        {
            // Null parameters are refused at construction.
            if (args == null) throw new ArgumentNullException("args");
            this.Args = args;
        }

        internal Params Args { get; private set; }

        #region IMessageService Members

        public ResponseBaseMessage Run()
        {
            ConnectedDeviceInfo connectedDeviceInfo =
                ConnectedDeviceInfo.ConnectAndCreate(Args.DeviceID);
            if (connectedDeviceInfo == null)
            {
                throw new Exception("Scanner not found!");
            }

            Response response = new Response()
            {
                ConnectedDeviceInfo = connectedDeviceInfo
            };

            return response;
        }
        #endregion

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            /// <summary>
            /// A request without deviceID leaves the id null, and that null is passed to
            /// ConnectAndCreate as is.
            /// </summary>
            [JsonProperty("deviceID", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string DeviceID { get; set; }
        }
        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("connectedDeviceInfo")]
            public ConnectedDeviceInfo ConnectedDeviceInfo { get; set; }
        }
        #endregion
    }
}
