/*
 * File kinds passed to IDeviceInfo save and mail calls; Pdf is 0.
 */
namespace LannoDor.Core.Services.Entities
{
    public enum FileType
    {
        Pdf,
        Png,
        Csv,
        Zip,
        Any
    }
}
