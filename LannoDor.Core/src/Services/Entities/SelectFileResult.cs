/*
 * Describes one selected file by its name, full path, extension and size.
 */
namespace LannoDor.Core.Services.Entities
{
    public class SelectFileResult
    {
        public string Filename { get; set; }

        public string FullPath { get; set; }
        
        public string Extension { get; set; }

        public long Size { get; set; }
    }
}
