using Newtonsoft.Json;

namespace Dms.Common.Transport
{
    /// <summary>
    /// The DMS server's JSON envelope {"success":..,"message":..,"data":..}.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class StdResponse<T>
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// Gives the data. A "success":false answer throws ServerException with its message;
        /// malformed JSON throws Json.NET's JsonException.
        /// </summary>
        public static T Deserialize(string json)
        {
            var response = JsonConvert.DeserializeObject<StdResponse<T>>(json);
            if (response == null)
                throw new JsonSerializationException("Empty server response!");
            if (!response.Success)
                throw new ServerException(response.Message);
            return response.Data;
        }
    }
}
