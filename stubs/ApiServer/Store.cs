// Stand-in for the backend's database: keeps in memory every entity the seed file holds and the
// clients send, per collection, each with a row version that rises on every write.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public class Store
{
    private readonly object _lock = new();
    private long _rowVersion;
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _collections = new(StringComparer.OrdinalIgnoreCase);

    public Seed Seed { get; }

    public Store(Seed seed)
    {
        Seed = seed;
        foreach (var (name, items) in seed.Collections)
        {
            foreach (var item in items)
            {
                Put(name, item.DeepClone().AsObject());
            }
        }
    }

    /// <summary>The row version the store is at: the highest one written so far.</summary>
    public long CurrentRowVersion { get { lock (_lock) return _rowVersion; } }

    public static string RowVersionToBase64(long rowVersion)
    {
        var bytes = BitConverter.GetBytes(rowVersion);
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Reads a row version as the clients send it: base64 or hex of 8 big-endian bytes, or a number.</summary>
    public static long? ParseRowVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // Sixteen digits are the hex of 8 bytes (as ClientHelper sends them), even when no letter is among them.
        if (value.Length != 16 && long.TryParse(value, out var number)) return number;
        byte[]? bytes = null;
        var hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        if (hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit))
        {
            bytes = Convert.FromHexString(hex);
        }
        else
        {
            try { bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/')); } catch (FormatException) { }
        }
        if (bytes is null || bytes.Length == 0 || bytes.Length > 8) return null;
        long result = 0;
        foreach (var b in bytes) result = (result << 8) | b;
        return result;
    }

    public static string? Get(JsonObject entity, string property)
    {
        foreach (var (key, value) in entity)
        {
            if (string.Equals(key, property, StringComparison.OrdinalIgnoreCase))
            {
                return value switch
                {
                    null => null,
                    JsonValue v when v.TryGetValue<string>(out var text) => text,
                    JsonValue v => v.ToJsonString().Trim('"'),
                    _ => value.ToJsonString(),
                };
            }
        }
        return null;
    }

    private static void Set(JsonObject entity, string property, JsonNode? value)
    {
        var existing = entity.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, property, StringComparison.OrdinalIgnoreCase));
        entity[existing ?? property] = value;
    }

    /// <summary>
    /// Stores the entity (an Id is given when it has none), stamps it with the next row version
    /// and returns the stored copy.
    /// </summary>
    public JsonObject Put(string collection, JsonObject entity)
    {
        lock (_lock)
        {
            var id = Get(entity, "Id");
            if (string.IsNullOrEmpty(id) || id == Guid.Empty.ToString() || id == "0")
            {
                id = Guid.NewGuid().ToString();
                Set(entity, "Id", id);
            }
            if (!_collections.TryGetValue(collection, out var items))
            {
                _collections[collection] = items = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            }
            if (items.TryGetValue(id, out var old))
            {
                // A partial update keeps what it does not send.
                foreach (var (key, value) in old)
                {
                    if (!entity.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
                    {
                        entity[key] = value?.DeepClone();
                    }
                }
            }
            Set(entity, "LastModified", DateTimeOffset.UtcNow);
            if (Get(entity, "IsActive") is null)
            {
                Set(entity, "IsActive", true);
            }
            _rowVersion++;
            Set(entity, "RowVersion", RowVersionToBase64(_rowVersion));
            entity["__rv"] = _rowVersion;
            items[id] = entity;
            return Strip(entity);
        }
    }

    /// <summary>Marks the entity deleted (it comes back in syncs as deleted) with a new row version.</summary>
    public JsonObject? Delete(string collection, string id)
    {
        lock (_lock)
        {
            if (!_collections.TryGetValue(collection, out var items) || !items.TryGetValue(id, out var entity))
            {
                return null;
            }
            Set(entity, "IsDeleted", true);
            Set(entity, "IsActive", false);
            _rowVersion++;
            Set(entity, "RowVersion", RowVersionToBase64(_rowVersion));
            entity["__rv"] = _rowVersion;
            return Strip(entity);
        }
    }

    public JsonObject? Find(string collection, string id)
    {
        lock (_lock)
        {
            return _collections.TryGetValue(collection, out var items) && items.TryGetValue(id, out var entity) ? Strip(entity) : null;
        }
    }

    /// <summary>
    /// The entities of a collection that match, optionally only those written after
    /// <paramref name="afterRowVersion"/> and up to <paramref name="upToRowVersion"/>, oldest first.
    /// </summary>
    public List<JsonObject> List(string collection, Func<JsonObject, bool>? filter = null, long? afterRowVersion = null, long? upToRowVersion = null, bool includeDeleted = false)
    {
        lock (_lock)
        {
            if (!_collections.TryGetValue(collection, out var items)) return new List<JsonObject>();
            return items.Values
                .Where(e => afterRowVersion is null || (long)e["__rv"]! > afterRowVersion)
                .Where(e => upToRowVersion is null || (long)e["__rv"]! <= upToRowVersion)
                .Where(e => includeDeleted || !string.Equals(Get(e, "IsDeleted"), "true", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => (long)e["__rv"]!)
                .Select(Strip)
                .Where(e => filter is null || filter(e))
                .ToList();
        }
    }

    private static JsonObject Strip(JsonObject entity)
    {
        var copy = entity.DeepClone().AsObject();
        copy.Remove("__rv");
        return copy;
    }

    public static bool Matches(JsonObject entity, string property, object? value)
        => string.Equals(Get(entity, property), value?.ToString(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The seed file: the organization, the users with their passwords and sign-in kind, and the entity collections.</summary>
public class Seed
{
    public JsonObject Organization { get; set; } = new();
    public List<SeedUser> Users { get; set; } = new();
    public Dictionary<string, List<JsonObject>> Collections { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static Seed Load(string path)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), options) ?? new Seed();
        seed.Collections = new Dictionary<string, List<JsonObject>>(seed.Collections, StringComparer.OrdinalIgnoreCase);
        return seed;
    }
}

public class SeedUser
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string PreferredLanguage { get; set; } = "en";
    /// <summary>"cookies" or "oidc": which authorization server the email lookup names.</summary>
    public string SignIn { get; set; } = "cookies";
}
