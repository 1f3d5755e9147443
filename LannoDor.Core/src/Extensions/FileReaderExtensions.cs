/*
 * Reads text from a file path or a stream with a given encoding, and decompresses a GZip stream
 * into a string. The stream overloads dispose the stream they are given, because StreamReader and
 * GZipStream both close their inner stream when disposed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace LannoDor.Core.Extensions
{
    public static class FileReaderExtensions
    {
        public static async Task<string> ReadToEndAsync(string path, Encoding encoding)
        {
            // FileShare.Read lets other readers open the file while it is being read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return await ReadToEndAsync(stream, encoding);
        }

        public static async Task<string> ReadToEndAsync(Stream stream, Encoding encoding)
        {
            using var reader = new StreamReader(stream, encoding);
            return await reader.ReadToEndAsync();
        }

        public static async Task<string> Decompress(this Stream stream, Encoding encoding)
        {
            using var mso = new MemoryStream();
            using (var gs = new GZipStream(stream, CompressionMode.Decompress))
            {
                await gs.CopyToAsync(mso);

                return encoding.GetString(mso.ToArray());
            }
        }
    }
}
