/*
 * Single-method contract that extracts a zip file into a target folder.
 */
namespace LannoDor.Core.PlatformIntegrations
{
    public interface ICompressionService
    {
        void Unzip(string fileName, string targetFolder);
    }
}
