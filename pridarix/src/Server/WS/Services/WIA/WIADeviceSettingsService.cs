/*
 * Returns connection details for one scanner, either from a simulated driver or from a real WIA
 * device. If the device id names a registered simulator, the details are built from the simulator,
 * with a flag for clients on protocols older than 1.1. Otherwise cached details are used, and the
 * device is connected only when the cache has none. Client must be assigned before Run, because
 * the simulated branch reads its session data.
 */
using System;
using Dms.Common.CSProtocol.WS;
using pridarix.Server.WS.Services.WIA.Simulation;
using Newtonsoft.Json;
using Belmeto.Wia.Api;

namespace pridarix.Server.WS.Services.WIA
{
    class WIADeviceSettingsService : Dms.Common.CSProtocol.WS.IMessageService, IMessageServiceEx
    {
        public WIADeviceSettingsService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            this.Args = args;
        }

        public IClient Client { get; set; }

        internal Params Args { get; private set; }

        public Dms.Common.CSProtocol.ResponseBaseMessage Run()
        {
            Response response = new Response();

            IWIASimulation simulatedDriver = null;
            if (!string.IsNullOrEmpty(Args.DeviceId))
            {
                // The created instance only decides which branch runs; it is not kept or passed
                // on.
                simulatedDriver = WIASimulationHelper.TryCreate(Args.DeviceId);
            }

            ConnectedDeviceInfo connectedDeviceInfo;
            if (simulatedDriver != null)
            {
                connectedDeviceInfo =
                    ConnectedDeviceInfo.CreateFromSimulated(Args.DeviceId, !Client.SessionData.IsProtocolAtLeast(new Version(1, 1)));
            }
            else
            {
                connectedDeviceInfo =
                    ConnectedDeviceInfo.CreateFromCache(Args.DeviceId) ??
                    ConnectedDeviceInfo.ConnectAndCreate(Args.DeviceId);
                if (connectedDeviceInfo == null)
                {
                    throw new Exception("Scanner not found!");
                }
            }

            response.ConnectedDeviceInfo = connectedDeviceInfo;

            return response;
        }

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            [JsonProperty("deviceID", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string _DeviceID { get; set; }
            [JsonProperty("deviceId", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string _DeviceId { get; set; }
            public string DeviceId
            {
                get
                {
                    // When a request carries both spellings, deviceID wins; for example
                    // {deviceID:"A", deviceId:"B"} yields "A".
                    return _DeviceID ?? _DeviceId;
                }
            }
        }
        internal class Response : Dms.Common.CSProtocol.ResponseBaseMessage
        {
            [JsonProperty("connectedDeviceInfo")]
            public ConnectedDeviceInfo ConnectedDeviceInfo { get; set; }
        }
        #endregion
    }
}
