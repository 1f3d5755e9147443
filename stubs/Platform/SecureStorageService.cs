// Stands for the platform's ISecureStorageService (the keychain / keystore): a key-value store
// kept in a JSON file in the persistent data folder, so it outlives a restart of the app.
using LannoDor.Core.Services;
using Newtonsoft.Json;

namespace LannoDor.Platform;

public class SecureStorageService : ISecureStorageService
{
    private readonly object _lock = new();
    private readonly string _path;

    public SecureStorageService(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "secure-storage.json");
    }

    public Task<string> GetValue(string key, string defaultValue = null)
    {
        lock (_lock) return Task.FromResult(Read().TryGetValue(key, out var value) ? value : defaultValue);
    }

    public Task SetValue(string key, string value)
    {
        lock (_lock)
        {
            var values = Read();
            values[key] = value;
            Write(values);
        }
        return Task.CompletedTask;
    }

    public bool DeleteKey(string key)
    {
        lock (_lock)
        {
            var values = Read();
            var removed = values.Remove(key);
            if (removed) Write(values);
            return removed;
        }
    }

    public Task<bool> HasKey(string key)
    {
        lock (_lock) return Task.FromResult(Read().ContainsKey(key));
    }

    private Dictionary<string, string> Read() => File.Exists(_path)
        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
        : new();

    // Written whole beside the file and moved over it, so an app started on the same folder never
    // reads a half-written file.
    private void Write(Dictionary<string, string> values)
    {
        var written = $"{_path}.{Guid.NewGuid():N}";
        File.WriteAllText(written, JsonConvert.SerializeObject(values));
        File.Move(written, _path, true);
    }
}
