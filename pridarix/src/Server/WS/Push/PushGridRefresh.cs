using Newtonsoft.Json;

namespace pridarix.Server.WS.Push
{
    /// <summary>
    /// Tells every open page to reload the grid of the given class.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PushGridRefresh
    {
        public PushGridRefresh(string gridClass)
        {
            GridClass = gridClass;
        }

        [JsonProperty("push")]
        public string Push => "RefreshGrid";

        [JsonProperty("gridClass")]
        public string GridClass { get; }
    }
}
