// Stands for the platform's ICompressionService: unzips with System.IO.Compression.
using System.IO.Compression;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class CompressionService : ICompressionService
{
    public void Unzip(string fileName, string targetFolder)
    {
        Directory.CreateDirectory(targetFolder);
        ZipFile.ExtractToDirectory(fileName, targetFolder, overwriteFiles: true);
    }
}
