/*
 * File-system helpers that return directory and file sizes as long, and read an asset's text
 * asynchronously.
 */
using System.Threading.Tasks;
using LannoDor.Client.Entities;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IFileSystemServices
    {
        long GetDirectorySize(string cachePath);

        long GetFileSize(string filePath);

        Task<string> ReadAllTextFromAsset(string fileName);
    }
}
