/*
 * A project read from JSON with lowercase keys id, name and notes; each may be null.
 */
using Newtonsoft.Json;

namespace LannoDor.Client.Entities;

public class ChatSessionProject
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("notes")]
    public string? Notes { get; set; }
}
