using Newtonsoft.Json;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The JSON of one server-sent "data: " line of the agent's reply: the next piece of text.
    /// </summary>
    public class SseDelta
    {
        [JsonProperty("delta")]
        public string? Delta { get; set; }
    }
}
