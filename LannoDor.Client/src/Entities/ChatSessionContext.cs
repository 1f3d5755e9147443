/*
 * Session context for Newtonsoft.Json, written and read under the keys user, takeoff and project,
 * where the user part holds an id and a name.
 */
using Newtonsoft.Json;

namespace LannoDor.Client.Entities
{
    public class ChatSessionContext
    {
        [JsonProperty("user")]
        public ChatSessionUser? User { get; set; }

        /// <summary>
        /// Typed as object, so takeoff content of any JSON shape is carried without a dedicated
        /// class.
        /// </summary>
        [JsonProperty("takeoff")]
        public object? Takeoff { get; set; }

        [JsonProperty("project")]
        public ChatSessionProject? Project { get; set; }
    }

    public class ChatSessionUser
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }
    }
}
