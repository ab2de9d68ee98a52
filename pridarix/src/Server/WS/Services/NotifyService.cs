/*
 * Shows a desktop toast built from the request text and an optional title, then answers with an
 * empty response. Parameters are checked when the service is constructed, so a bad request fails
 * before any toast is built.
 */
using System;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Belmeto.Toast.Notification;

namespace pridarix.Server.WS.Services
{
    internal class NotifyService : IMessageService
    {
        public NotifyService(Params args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));
            // Timeout is nullable: a missing value passes because comparisons with null are false,
            // while -1 or 3600001 throws.
            if (args.Timeout < 0 || args.Timeout > 3600000)
                throw new ArgumentException("Invalid timeout");
            // Text is the only required field, so a request that carries only a title is rejected
            // here.
            if (args.Text == null)
                throw new ArgumentNullException(nameof(Params.Text));
            
            Args = args;
        }

        public Params Args { get; }

        public ResponseBaseMessage Run() 
        {
            var builder = new NToastBuilder(NToastLogo.PRIDARIX);

            // Title is added before the text, so it becomes the first line of the toast when
            // present.
            if (Args.Title != null)
            {
                builder.AddText(Args.Title);
            }

            if (Args.Text != null)
            {
                builder.AddText(Args.Text);
            }
            
            builder.Show();

            return new Response();
        }

        [JsonObject(MemberSerialization.OptOut)]
        internal class Params 
        {
            [JsonProperty("text", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Text { get; set; }

             [JsonProperty("timeout", DefaultValueHandling = DefaultValueHandling.Ignore)]
             public int? Timeout { get; set; }

            [JsonProperty("title", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Title { get; set; }
        }

        internal class Response : ResponseBaseMessage
        {
        }
    }
}
