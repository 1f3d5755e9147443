/*
 * Uploads a byte array to an Azure blob by wrapping it in a memory stream and setting the blob's
 * Content-Type header in the same call.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LannoDor.Core.Extensions
{
    public static class BlobClientExtensions
    {
        public static async Task UploadAsync(this BlobClient blob, byte[] data, string contentType)
        {
            using var ms = new MemoryStream(data);
            await blob.UploadAsync(ms, new BlobHttpHeaders { ContentType = contentType });
        }
    }
}
