/*
 * Enumerates WIA devices into a list at construction, keeping only scanners and naming each by its
 * device name or, failing that, its id.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using log4net;
using Newtonsoft.Json;

namespace Belmeto.Wia.Api
{
    /// <summary>
    /// The WIA scanners present when the list is made; callers may add further entries.
    /// </summary>
    public class DeviceList : List<DeviceList.Item>
    {
        private static readonly ILog Log = LogManager.GetLogger("DeviceList");

        public DeviceList()
        {
            // A COMException during enumeration is logged and swallowed, leaving whatever scanners
            // were added before it; other exceptions still reach the caller.
            try
            {
                foreach (WIA.DeviceInfo info in new WIA.DeviceManager().DeviceInfos)
                {
                    if (info.Type != WIA.WiaDeviceType.ScannerDeviceType)
                        continue;
                    string name = info.Properties.Exists(Constants.WiaPropertyId.DeviceName)
                        ? System.Convert.ToString(info.Properties[Constants.WiaPropertyId.DeviceName].Value)
                        : info.DeviceID;
                    Add(new Item(info.DeviceID, name));
                }
            }
            catch (COMException ex)
            {
                // The error code is printed as eight hex digits, so a negative HRESULT shows in
                // its usual unsigned form.
                Log.Warn(string.Format("Cannot list WIA devices: {0:x8} {1}", ex.ErrorCode, ex.Message));
            }
        }

        /// <summary>
        /// Serialised with the same "id" and "name" keys as ConnectedDeviceInfo.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Item
        {
            public Item(string id, string name)
            {
                Id = id;
                Name = name;
            }

            [JsonProperty("id")]
            public string Id { get; }

            [JsonProperty("name")]
            public string Name { get; }
        }
    }
}
