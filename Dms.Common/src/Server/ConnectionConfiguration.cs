/*
 * Loads the websocket port settings once, on first access to Instance, by POSTing
 * command=get-config to the cs.php page of the setup registry server. It deserializes the JSON
 * reply through StdResponse<Response> and overwrites the default ports only with values the server
 * supplies. A 404 reply keeps the defaults silently. Any other failure keeps the defaults too, is
 * logged, and is stored in Error instead of being thrown to the caller.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Dms.Common.Configuration.Registry;
using Dms.Common.Transport;
using log4net;
using Newtonsoft.Json;
using LogManager = log4net.LogManager;

namespace Dms.Common.Server
{
  public class ConnectionConfiguration
  {
    #region CLASSES

    /// <summary>
    /// Opt-in serialization maps only the four named JSON fields. Absent fields stay null, which
    /// the pair checks in Query rely on.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    private class Response
    {
      [JsonProperty("wsPort")]
      public ushort? WSPort { get; set; }

      [JsonProperty("wssPort")]
      public ushort? WSSPort { get; set; }

      [JsonProperty("k2oWSPort")]
      public ushort? K2OWSPort { get; set; }

      [JsonProperty("k2oWSSPort")]
      public ushort? K2OWSSPort { get; set; }
    }

    #endregion

    private static ConnectionConfiguration _instance;
    private static readonly ILog Log = LogManager.GetLogger("ConnectionConfiguration");

    /// <summary>
    /// Stays null after success or after a 404 reply. Otherwise it holds the exception that stopped
    /// Query, and any ports assigned before that point are kept.
    /// </summary>
    public Exception Error { get; }
    public ushort WSPort { get; private set; } = 2166;
    public ushort WSSPort { get; private set; } = 2167;
    public ushort K2OWSPort { get; private set; } = 2164;
    public ushort K2OWSSPort { get; private set; } = 2165;

    private ConnectionConfiguration()
    {
      try
      {
        Query();
      }
      catch (Exception e)
      {
        Error = e;
        Log.Error(e.Message, e);
      }

      Log.Debug($"Resulted Websocket ports: CS={WSPort} / {WSSPort}, K2O={K2OWSPort} / {K2OWSSPort}");
    }

    public static ConnectionConfiguration Instance => 
      _instance ?? (_instance = new ConnectionConfiguration());
    
    private void Query()
    {
      var url = ClientSetupRegConfig.Instance.GetPageUri("cs.php");
      if (url == null)
      {
        throw new Exception("No server address information!");
      }
      
      using (var cl = new WebClient())
      {
        NameValueCollection data = new NameValueCollection();
        data.Add("command", "get-config");
        
        byte[] bytes;
        try
        {
          bytes = cl.UploadValues(url, "POST", data);
        }
        catch (WebException e)
        {
          Log.Debug($"Use defaults ({e.Message})");
          // A 404 returns with all defaults and no Error. Every other WebException is rethrown and
          // ends up in Error through the constructor.
          if (e.Response is HttpWebResponse hwResponse && 
              hwResponse.StatusCode == HttpStatusCode.NotFound)
          {
            return;
          }
          throw;
        }
        
        var json = Encoding.UTF8.GetString(bytes);
        Log.Debug($"Server config: {json}");

        var resp = StdResponse<Response>.Deserialize(json);
        Log.Debug(JsonConvert.SerializeObject(resp));

        // Each pair changes only when both values are present. Inside a pair, each positive value
        // replaces its default on its own; for example, wsPort 0 and wssPort 443 leave WSPort at
        // 2166 and set WSSPort to 443.
        if (resp.WSPort == null || resp.WSSPort == null)
        {
          Log.Debug("Use defaults due no alternative CS port config");
        }
        else
        {
          if (resp.WSPort > 0)
            WSPort = resp.WSPort.Value;
          if (resp.WSSPort > 0)
            WSSPort = resp.WSSPort.Value;
        }
        
        // The K2O pair follows the same rule independently, so a missing K2O pair keeps its
        // defaults even when the CS ports were updated.
        if (resp.K2OWSPort == null || resp.K2OWSSPort == null)
        {
          Log.Debug("Use defaults due no alternative k2o port config");
        }
        else
        {
          if (resp.K2OWSPort > 0)
            K2OWSPort = resp.K2OWSPort.Value;
          if (resp.K2OWSSPort > 0)
            K2OWSSPort = resp.K2OWSSPort.Value;
        }
      }
    }
  }
}
