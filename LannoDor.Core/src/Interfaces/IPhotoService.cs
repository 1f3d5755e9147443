/*
 * Declares photo handling. It covers capturing or picking images as ImageResult values, project
 * setup and sync, uploading pending photos, and building local paths and storage URLs from ids and
 * a file extension.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IPhotoService
    {
        Task<ImageResult> TakeNewPhoto();
        Task<ImageResult[]> SelectNewPhoto();
        Task<ImageResult[]> SelectFiles();
        Task InitProject(Guid projectId);
        Task CheckAndUploadPendings();
        string GetLocalPath(Guid photoId, string extension);
        /// <summary>
        /// The two URL builders take the same arguments and return strings synchronously.
        /// </summary>
        string GetFullAzureStoragePhotoUrl(Guid projectId, Guid photoId, StorageInfo storageInfo, string extension);
        string GetFullAzureStoragePhotoThumbnailUrl(Guid projectId, Guid photoId, StorageInfo storageInfo, string extension);
        Task SyncDown(Guid projectId);
    }
}
