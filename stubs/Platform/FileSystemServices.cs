// Stands for the platform's IFileSystemServices: sizes on the local disk; the app's bundled assets
// are the files in this project's Assets folder (osslicenses.json: the packages the core uses and
// their licences, as the platform bundles it for the licences screen).
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class FileSystemServices : IFileSystemServices
{
    public long GetDirectorySize(string cachePath) => Directory.Exists(cachePath)
        ? new DirectoryInfo(cachePath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
        : 0;

    public long GetFileSize(string filePath) => File.Exists(filePath) ? new FileInfo(filePath).Length : 0;

    public Task<string> ReadAllTextFromAsset(string fileName)
        => File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
}
