/*
 * Loads JSON text either by downloading it into memory through a caller-supplied delegate or by
 * opening an entry in the app's zip archive, then reads it with Decompress as UTF-8. Any
 * exception, including a malformed URI, results in null.
 */
#nullable enable

#region Using Directives

using System;
using System.IO;
using LannoDor.Core.Helpers;
using System.Text;
using System.Threading.Tasks;

#endregion

namespace LannoDor.Core.Extensions
{
    public static class JsonExtensions
    {
        public static async Task<string?> GetDownloadedJsonContent(this string jsonUri, Func<Uri, Stream, Task> DownloadJson)
        {
            try
            {
                using var stream = new MemoryStream();
                await DownloadJson(new Uri(jsonUri), stream);
                // Writing into the MemoryStream moves its position to the end, so it is rewound to
                // let Decompress read from the start.
                stream.Position = 0;

                return await stream.Decompress(Encoding.UTF8);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<string?> GetArchivedJsonContent(this string filePathInArchive)
        {
            try
            {
                // The archive entry stream is disposed once decompression finishes or fails.
                using var jsonFileStream = ArchiveHelpers.GetStreamEntryInZip(filePathInArchive);

                return await jsonFileStream.Decompress(Encoding.UTF8);
            }
            catch
            {
                return null;
            }
        }
    }
}
