/*
 * Uses the FileType enum member's name, lowercased and without a dot, as the file extension.
 */
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Extensions
{
    public static class FileTypeExtensions
    {
        public static string GetFileExtension(this FileType fileType)
        {
            return fileType.ToString().ToLower();
        }
    }
}
