using Newtonsoft.Json;

namespace Dms.Common.CSProtocol
{
    /// <summary>
    /// Base of every reply. Success is true unless a service sets it.
    /// </summary>
    public class ResponseBaseMessage
    {
        [JsonProperty("success")]
        public bool Success { get; set; } = true;

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class ResponseErrorMessage : ResponseBaseMessage
    {
        public ResponseErrorMessage(string errorMessage)
        {
            Success = false;
            ErrorMessage = errorMessage;
        }
    }
}
