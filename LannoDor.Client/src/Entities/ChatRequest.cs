/*
 * Request body for Newtonsoft.Json serialization, with each nullable property mapped to a lower
 * camel case JSON key.
 */
using Newtonsoft.Json;

namespace LannoDor.Client.Entities
{
    public class ChatRequest
    {
        [JsonProperty("prompt")]
        public string? Prompt { get; set; }

        [JsonProperty("messageId")]
        public string? MessageId { get; set; }

        [JsonProperty("sessionData")]
        public string? SessionData { get; set; }
    }
}
