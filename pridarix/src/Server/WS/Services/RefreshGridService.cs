/*
 * Builds a grid-refresh push message for a named grid class and sends it to the clients known to
 * the shared server info. It then reports the current client count alongside the count that
 * PushToClients returns.
 */
using System;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using Dms.Common.CSProtocol.WS.Driver;
using pridarix.Common;
using pridarix.Server.WS.Push;
using log4net;
using Newtonsoft.Json;

namespace pridarix.Server.WS.Services
{
    internal class RefreshGridService : IMessageService
    {
        public RefreshGridService(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            Args = args;

            throw new CommandNotSupportedException();
        }

        public Params Args { get; }

        public ResponseBaseMessage Run()
        {
            // ServerInfo.Instance is a shared singleton; without it no clients can be reached, so
            // the call fails with a plain exception rather than a null reference further on.
            if (ServerInfo.Instance == null)
                throw new Exception("ServerInfo instance is not set!");

            var pushMessage = new PushGridRefresh(Args.GridClass);
            int sent = ServerInfo.Instance.PushToClients(pushMessage);
        
            // ClientCount and SentCount come from separate reads, so the two numbers need not
            // match.
            return new Response { ClientCount = ServerInfo.Instance.ClientCount, SentCount = sent };
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class Params
        {
            [JsonProperty("gridClass", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string GridClass { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
            [JsonProperty("clientCount")]
            public int ClientCount { get; set; }

            [JsonProperty("sentCount")]
            public int SentCount { get; set; }
        }
    }
}
