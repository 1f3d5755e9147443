/*
 * Persistent, cache and external data paths, plus available space at a path as a ulong.
 */
namespace LannoDor.Core.PlatformIntegrations
{
    public interface IStorageLocationService
	{
		string GetPersistentDataPath();
		string GetCacheDataPath();
		string GetExternalDataPath();
		ulong GetAvailableSpace(string path);
	}
}
