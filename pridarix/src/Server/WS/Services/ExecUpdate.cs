/*
 * Runs an update request: the requested file name and MSI argument string are passed, with the
 * best server URL, to the auto-update helper, and the outcome is returned as a response message.
 * An ApplicationException from the helper becomes a failed response that carries its message; any
 * other exception leaves Run.
 */
using System;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using pridarix.Utilities;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    internal class ExecUpdate : IMessageService
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(ExecUpdate));

        internal ExecUpdate(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            Args = args;
        }

        public Params Args { get; }

        public ResponseBaseMessage Run()
        {
            Response response = new Response();
            try
            {
                // The server URL is looked up on each run rather than stored with the request
                // parameters.
                AutoUpdateHelper.Instance.HandleUpdateRequest(Args.FileName, Args.MSIArguments, Dms.Common.Server.Address.Instance.BestServerUrl);
            }
            catch (ApplicationException ex)
            {
                // No log entry - either the client name was wrong, or somebody is being naughty deliberately.
                response.Success = false;
                response.ErrorMessage = ex.Message;
                return response;
            }

            return response;
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class Params
        {
            /// <summary>
            /// Both keys are optional in the request JSON; a missing key leaves the property null,
            /// and it is passed to the helper as is.
            /// </summary>
            [JsonProperty("fileName", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string FileName { get; set; }

            [JsonProperty("msiarguments", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string MSIArguments { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
        }
    }
}
