// Stands for the platform's IStorageLocationService: the persistent, cache and external folders,
// all under one data folder given at start.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class StorageLocationService : IStorageLocationService
{
    private readonly string _dataFolder;

    public StorageLocationService(string dataFolder)
    {
        _dataFolder = Path.GetFullPath(dataFolder);
    }

    public string GetPersistentDataPath() => Folder("data");

    public string GetCacheDataPath() => Folder("cache");

    public string GetExternalDataPath() => Folder("external");

    public ulong GetAvailableSpace(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "/";
        return (ulong)Math.Max(0, new DriveInfo(root).AvailableFreeSpace);
    }

    private string Folder(string name)
    {
        var path = Path.Combine(_dataFolder, name);
        Directory.CreateDirectory(path);
        return path;
    }
}
