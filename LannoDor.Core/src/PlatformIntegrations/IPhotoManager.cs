/*
 * Extends IFileManager with photo intake from the camera, the gallery, the file picker or a
 * chooser anchored at a view, each returning a result array, plus reading a photo into bytes.
 */
using Microsoft.Maui.Storage;
using LannoDor.Core.Services.Entities;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IPhotoManager : IFileManager
    {
        Task<TakeOrSelectPhotoResult[]> TakePhoto();

        Task<byte[]> PhotoToBytes(string path);

        Task<TakeOrSelectPhotoResult[]> SelectPhotosFromGallery();

        Task<TakeOrSelectPhotoResult[]> OpenFiles();

        Task<TakeOrSelectPhotoResult[]> ShowSelectFrom(Object originatingView);
    }
}
