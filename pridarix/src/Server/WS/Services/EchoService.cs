/*
 * Answers an echo request with the text it received and the helper's version, which lets a client
 * test the connection and learn which build it is talking to.
 */
namespace pridarix.Server.WS.Services
{
  using System;

  using Dms.Common.CSProtocol;
  using Dms.Common.CSProtocol.WS;
  using Dms.Common.CSProtocol.WS.Driver;

  using pridarix.Common;

  using Newtonsoft.Json;

  internal class EchoService : IMessageService
  {
    public EchoService (Params args)
    {
      if (args == null)
        throw new ArgumentNullException (nameof (args));

      Args = args;
    }

    public Params Args { get; }

    public ResponseBaseMessage Run ()
    {
      return new Response
      {
        Echo = Args.Text,
        Version = Tools.GetDllVersion ().ToString (3)
      };
    }

    [JsonObject (MemberSerialization.OptIn)]
    internal class Params
    {
      [JsonProperty ("text", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public string Text { get; set; }
    }

    internal class Response : ResponseBaseMessage
    {
      [JsonProperty ("echo")]
      public string Echo { get; set; }

      [JsonProperty ("version")]
      public string Version { get; set; }
    }
  }
}
