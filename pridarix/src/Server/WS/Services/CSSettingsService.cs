/*
 * Handles a client's settings request and returns the current scanner settings. Run applies the
 * request's fields in a fixed order: the protocol version for the session, the server base address
 * and tenant, an optional registry reload, and one scan slot's data. An update check may follow,
 * waiting at most five seconds. The response reports session protocol, WIA mode and slot strings,
 * plus executable and feature details built when the response is constructed. For protocol 1.0
 * clients, slot strings that only describe simulated devices are blanked.
 */
namespace pridarix.Server.WS.Services
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Threading.Tasks;

  using Dms.AutoUpdate.FeedStoreTransport;
  using Dms.Common.Configuration.Registry;
  using Dms.Common.CSProtocol;
  using Dms.Common.CSProtocol.WS;
  using Dms.Common.CSProtocol.WS.Driver;
  using Dms.Common.Server;

  using pridarix.Common;
  using pridarix.Server.WS.Services.WIA.Simulation;
  using pridarix.Setup;
  using pridarix.Utilities;

  using log4net;

  using Belmeto.Configuration.Application;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Converters;

  internal class CSSettingsService : IMessageService, IMessageServiceEx
  {
    public CSSettingsService (Params args)
    {
      if (args == null)
        throw new ArgumentNullException (nameof (args));

      Args = args;
    }

    public IClient Client { get; set; }

    public Params Args { get; }

    static readonly ILog Log = LogManager.GetLogger ("CSSettingsService");

    /// <summary>
    /// Each step runs only when its request field is set, so a request carrying just "slotNumber":
    /// 0 changes nothing and only reports state.
    /// </summary>
    public ResponseBaseMessage Run ()
    {
      // Nothing assigns pid here, so the response always carries -1.
      int pid = -1;
      if (Args.Protocol != null)
      {
        Client.SessionData.ConnectedProtocolVersion = Args.Protocol;
      }

      // A base address is stored for the running helper, for the scan registry settings and as the
      // persistent helper address. The session tenant changes only when GetBaseUriBuilder accepts
      // the address.
      if (!string.IsNullOrWhiteSpace (Args.BaseUri))
      {
        Address.Instance.HelperServerUrl = Args.BaseUri;
        ScanRegConfig.Instance.LastBaseUri = Address.Instance.HelperServerUrl;

        Address.Instance.PersistentHelperServerUrl = Address.Instance.HelperServerUrl;

        if (Address.Instance.GetBaseUriBuilder (Args.BaseUri, out string tenant) != null)
        {
          Client.SessionData.Tenant = tenant;
        }
      }

      // Reload runs before the slot write below, so a request with both settings writes the slot
      // into freshly read configuration.
      if (Args.Reload)
      {
        Log.Debug ("ReadConfig...");

        Dms.NAPS2.Naps2PathHelper.Instance.Reload ();

        ScanRegConfig.Instance.ReadConfig ();
        ClientSetupRegConfig.Instance.ReadConfig ();

        Detector.UpdateConfigFromRegistry ();
      }

      // Slot numbers 1 to 9 replace that slot's string; 0 means no slot change and any other value
      // throws, e.g. 10 raises ArgumentOutOfRangeException.
      if (Args.SlotNumber == 1)
        ScanRegConfig.Instance.Slot1 = Args.SlotData;
      else if (Args.SlotNumber == 2)
        ScanRegConfig.Instance.Slot2 = Args.SlotData;
      else if (Args.SlotNumber == 3)
        ScanRegConfig.Instance.Slot3 = Args.SlotData;
      else if (Args.SlotNumber == 4)
        ScanRegConfig.Instance.Slot4 = Args.SlotData;
      else if (Args.SlotNumber == 5)
        ScanRegConfig.Instance.Slot5 = Args.SlotData;
      else if (Args.SlotNumber == 6)
        ScanRegConfig.Instance.Slot6 = Args.SlotData;
      else if (Args.SlotNumber == 7)
        ScanRegConfig.Instance.Slot7 = Args.SlotData;
      else if (Args.SlotNumber == 8)
        ScanRegConfig.Instance.Slot8 = Args.SlotData;
      else if (Args.SlotNumber == 9)
        ScanRegConfig.Instance.Slot9 = Args.SlotData;
      else if (Args.SlotNumber != 0)
        throw new ArgumentOutOfRangeException (nameof (Args.SlotNumber));

      // Both requests are logged and then rejected with NotSupportedException, so Run builds no
      // response for them.
      if (Args.WriteDefaults)
      {
        Log.Debug ("WriteDefaults...");

        throw new NotSupportedException ();
      }

      if (Args.OpenRegedit)
      {
        Log.Debug ("OpenRegedit...");

        throw new NotSupportedException ();
      }

      if (Args.UpdateCheck)
      {
        var tcs = AutoUpdateHelper.Instance.Check (Address.Instance.BestServerUrl);

        try
        {
          // Wait returns false after five seconds without throwing, so a slow check does not fail
          // the request. The result shows up later through ExeInfo.UpdateRequest.
          tcs.Task.Wait (TimeSpan.FromSeconds (5));
        }
        catch (AggregateException ex)
        {
          // A cancelled check is swallowed; any other failure inside the task reaches the caller.
          if (!ex.InnerExceptions.OfType<TaskCanceledException> ().Any ())
            throw;
        }
      }

      // FixSlotConfigs needs Client.SessionData set, which the protocol step above updates first.
      return new Response
      {
        SessionProtocol = Client.SessionData.ConnectedProtocolVersion,
        PID = pid,
        WiaMode = ScanRegConfig.Instance.WiaMode,
        Slots = FixSlotConfigs (ScanRegConfig.Instance.Slots)
      };
    }

    [JsonObject (MemberSerialization.OptIn)]
    internal class Params
    {
      /// <summary>
      /// IgnoreAndPopulate leaves omitted members at their defaults, so a missing flag reads as
      /// false and a missing address as null.
      /// </summary>
      [JsonProperty ("protocol", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      [JsonConverter (typeof (VersionConverter))]
      public Version Protocol { get; set; }

      [JsonProperty ("openRegedit", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public bool OpenRegedit { get; set; }

      [JsonProperty ("writeDefaults", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public bool WriteDefaults { get; set; }

      [JsonProperty ("reload", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public bool Reload { get; set; }

      [JsonProperty ("updateCheck", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public bool UpdateCheck { get; set; }

      [JsonProperty ("baseUri", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public string BaseUri { get; set; }

      /// <summary>
      /// Without a default handling setting, an omitted slotNumber still deserializes as 0, meaning
      /// no slot change.
      /// </summary>
      [JsonProperty ("slotNumber")]
      public int SlotNumber { get; set; }

      [JsonProperty ("slotData", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
      public string SlotData { get; set; }
    }

    internal class Response : ResponseBaseMessage
    {
      [JsonProperty ("sessionProtocol")]
      [JsonConverter (typeof (VersionConverter))]
      public Version SessionProtocol { get; set; }

      [JsonProperty ("pid")]
      public int PID { get; set; }

      [JsonProperty ("wiaMode")]
      public WiaEnabled WiaMode { get; set; }

      /// <summary>
      /// Get-only yet serialized; the constructor fills it once per response.
      /// </summary>
      [JsonProperty ("exeInfo")]
      public ExeInfo ExeInfo { get; }

      // slotID - slot config
      [JsonProperty ("slots")]
      public Dictionary<int, string> Slots { get; set; }

      [JsonProperty ("features")]
      public Features Features { get; set; }

      public Response ()
      {
        ExeInfo = new ExeInfo ();
        Features = new Features ();
      }
    }

    [JsonObject (MemberSerialization.OptIn)]
    internal class Features
    {
      /// <summary>
      /// TWAIN support version with possible values:<br/>
      /// Null = not found (Twain not found)<br/>
      /// "1.0" = Version 1.0 (basic, no ADF status support)<br/>
      /// "2.0" = Version 2.0 (has ADF status support)<br/>
      /// </summary>
      [JsonProperty ("twainScan")]
      public string TwainScan { get; set; }

      [JsonProperty ("wiaScan")]
      public bool WiaScan { get; set; }

      public Features ()
      {
        // When the configured TWAIN path exists, the recorded version string is reported, falling
        // back to "1.0" if none is recorded. A missing path reports null.
        TwainScan = File.Exists (ClientSetupRegConfig.Instance.TwainScan) ? ClientSetupRegConfig.Instance.TwainScanVersionString ?? "1.0" : null;
        // Any WIA mode other than Disabled reports WIA scanning as available.
        WiaScan = ScanRegConfig.Instance.WiaMode != WiaEnabled.Disabled;
      }
    }

    Dictionary<int, string> FixSlotConfigs (Dictionary<int, string> slots)
    {
      // Clients at protocol 1.1 or later receive the stored slot strings unchanged.
      if (Client.SessionData.IsProtocolAtLeast (new Version (1, 1)))
        return slots;

      // protocol 1.0: the slot strings, without those of simulated devices (v2 settings)
      return slots.Select (d => RemoveSimulatedV2 (d)).ToDictionary (d => d.Key, d => d.Value);
    }

    /// <summary>
    /// OptOut serializes every public property; the two legacy properties use the JSON names
    /// documentSource and paperSize.
    /// </summary>
    [JsonObject (MemberSerialization.OptOut)]
    internal class K2SimulatedSlotConfig
    {
      public string deviceID { get; set; }

      public string slotName { get; set; }

      [JsonProperty ("documentSource")]
      public string legacyDocumentSource { get; set; }

      [JsonProperty ("paperSize")]
      public string legacyPaperSize { get; set; }
    }

    /// <summary>
    /// Returns the entry with the same key and either the original string or null. Null and empty
    /// strings pass through untouched.
    /// </summary>
    KeyValuePair<int, string> RemoveSimulatedV2 (KeyValuePair<int, string> kvp)
    {
      var data = kvp.Value;
      if (!string.IsNullOrEmpty (data))
      {
        try
        {
          var k2conf = JsonConvert.DeserializeObject<K2SimulatedSlotConfig> (kvp.Value);
          if (k2conf?.deviceID != null)
          {
            if (WIASimulationHelper.TryFind (k2conf.deviceID) != null)
            {
              // A slot naming a known simulated device with neither paperSize nor documentSource
              // is blanked, e.g. only a deviceID becomes null. Adding "paperSize": "A4" keeps the
              // string.
              if (k2conf.legacyPaperSize == null && k2conf.legacyDocumentSource == null)
                data = null;
            }
          }
        }
        catch (Exception) // json parse error
        {
          // A string that is not valid slot JSON is also blanked rather than sent to an old
          // client.
          data = null;
        }
      }

      return new KeyValuePair<int, string> (kvp.Key, data);
    }

    [JsonObject (MemberSerialization.OptIn)]
    internal class ExeInfo
    {
      public ExeInfo ()
      {
        var ver = AssemblyHelper.EntryAssembly.GetName ().Version;
        Version = ver.Revision == 0
          ? ver.ToString (3)
          : ver.ToString (4);

        Configuration = AssemblyHelper.EntryAssembly.GetBuildConfiguration () ?? "Unknown";
        // Reflects the operating system's bitness, not the process's.
        OSPlatform = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";
      }

      [JsonProperty ("osPlatform")]
      public string OSPlatform { get; }

      #region properties from assembly

      [JsonProperty ("configuration")]
      public string Configuration { get; }

      [JsonProperty ("version")]
      public string Version { get; }

      #endregion

      #region properties from registry

      /// <summary>
      /// These registry values are read at serialization time rather than in the constructor.
      /// </summary>
      [JsonProperty ("installedPerUserClientVersion")]
      [JsonConverter (typeof (VersionConverter))]
      public Version InstalledPerUserClientVersion => ClientSetupRegConfig.Instance.HKCUVersion;

      [JsonProperty ("installedAllUserClientVersion")]
      [JsonConverter (typeof (VersionConverter))]
      public Version InstalledAllUserClientVersion => ClientSetupRegConfig.Instance.HKLMVersion;

      #endregion

      #region autoupdate request

      /// <summary>
      /// Null when no update helper exists or no update has been found.
      /// </summary>
      [JsonProperty ("updateRequest")]
      public Entry UpdateRequest => AutoUpdateHelper.Instance?.FoundItem;

      #endregion
    }
  }
}
