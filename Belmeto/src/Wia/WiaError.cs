using Newtonsoft.Json;

namespace Belmeto.Wia
{
    /// <summary>
    /// A WIA error: its HRESULT, its WIA name (null for a custom error) and a description.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class WiaError
    {
        internal WiaError(int code, string id, string description)
        {
            Code = code;
            Id = id;
            Description = description;
        }

        [JsonProperty("code")]
        public int Code { get; }

        [JsonProperty("id")]
        public string Id { get; }

        [JsonProperty("description")]
        public string Description { get; }

        public static WiaError CreateCustom(int code, string description)
        {
            return new WiaError(code, null, description);
        }
    }
}
