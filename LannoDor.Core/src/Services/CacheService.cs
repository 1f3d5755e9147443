/*
 * Keeps objects in memory by string key: Set overwrites an existing value, and Get returns null
 * for unknown keys.
 */
using System.Collections.Generic;

namespace LannoDor.Core.Services;

public class CacheService
{
    public void Set(string key, object value)
    {
        Cache[key] = value;
    }

    public object Get(string key)
    {
        return Cache.ContainsKey(key) ? Cache[key] : null;
    }

    private Dictionary<string, object> Cache = new Dictionary<string, object>();
}
