/*
 * Holds one opened file's name, its full contents as bytes and the time it was taken.
 */
namespace LannoDor.Core.Services.Entities
{
    using System;

    [Obsolete("Should not be used by ios app.")]
    public class OpenFileResult
    {
        public string FileName { get; set; }
        
        public byte[] Data { get; set; }
        
        public DateTimeOffset TakenOn { get; set; }
    }
}
