/*
 * Writes or resets a scanner's WIA settings in the registry and can open the registry editor at
 * the written key. The scanner is found either by id or through a forced connect. All registry
 * work runs in one WriteRegistryConfig call. The response lists a message for each requested
 * action that returned without throwing, always in the same order.
 */
using System;
using System.Collections.Generic;
using Dms.Common.CSProtocol;
using pridarix.Utilities;
using Newtonsoft.Json;
using Belmeto.Wia;

namespace pridarix.Server.WS.Services.WIA
{
    class WIARegistryService : Dms.Common.CSProtocol.WS.IMessageService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("WIARegistryService");

        public WIARegistryService(Params args)
        {
            if (args == null) throw new ArgumentNullException("args");
            this.Args = args;
        }

        internal Params Args { get; private set; }

        #region IMessageService Members

        public ResponseBaseMessage Run()
        {
            // Setting both options fails before any scanner is created.
            if (Args.DeviceID != null && Args.ForceConnectUI)
            {
                throw new Exception("deviceID and forceConnectUI are mutually exclusive!");
            }
            NScanner scanner;
            if (Args.ForceConnectUI)
            {
                scanner = NScanner.Create(true);
            }
            else
            {
                scanner = NScanner.Create(Args.DeviceID);
            }

            // Both ways of creating the scanner report a missing device the same way.
            if (scanner == null)
            {
                throw new Exception("Scanner not found!");
            }

            List<string> wiaRegistryConfigCompletedTasks = new List<string>();
            // Called even when neither flag is set. The returned path is what the registry editor
            // opens, under HKEY_CURRENT_USER.
            string openPath = scanner.WriteRegistryConfig(Args.DeleteRegKey, Args.WriteDefaults);
            // Messages are added only after the write returns, so a throw leaves none. For
            // example, deleteRegKey plus openRegedit yields two entries, with the deletion first.
            if (Args.DeleteRegKey)
                wiaRegistryConfigCompletedTasks.Add("Registry key deleted.");
            if (Args.WriteDefaults)
                wiaRegistryConfigCompletedTasks.Add("Scanner default properties written into registry.");
            if (Args.OpenRegedit)
            {
                Log.Debug("OpenRegedit...");
                RegTools.OpenRegistryEditor(openPath, Microsoft.Win32.RegistryHive.CurrentUser, null);
                wiaRegistryConfigCompletedTasks.Add("Registry editor open initiated.");
            }

            Response response = new Response();
            response.CompletedTasks = wiaRegistryConfigCompletedTasks.ToArray();

            return response;
        }
        #endregion

        #region message payloads
        [JsonObject(MemberSerialization.OptIn)]
        internal class Params
        {
            /// <summary>
            /// Properties left out of the request keep their defaults, a null id and false flags.
            /// So an empty request calls NScanner.Create(null) and writes the config with both
            /// flags off.
            /// </summary>
            [JsonProperty("deviceID", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string DeviceID { get; set; }
            [JsonProperty("forceConnectUI", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool ForceConnectUI { get; set; }
            [JsonProperty("deleteRegKey", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool DeleteRegKey { get; set; }
            [JsonProperty("writeDefaults", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool WriteDefaults { get; set; }
            [JsonProperty("openRegedit", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool OpenRegedit { get; set; }
        }
        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("completedTasks")]
            public string[] CompletedTasks { get; set; }
        }
        #endregion
    }
}
