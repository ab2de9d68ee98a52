using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dms.AutoUpdate.FeedStoreTransport
{
  /// <summary>
  /// One installer of the server's update feed: {"fileName":"x-1.2.3.msi","version":"1.2.3"}.
  /// </summary>
  [JsonObject(MemberSerialization.OptIn)]
  public class Entry
  {
    [JsonProperty("fileName")]
    public string FileName { get; set; }

    [JsonProperty("version")]
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; }
  }
}
