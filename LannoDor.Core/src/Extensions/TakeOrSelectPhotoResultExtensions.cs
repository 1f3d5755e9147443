/*
 * Maps taken or selected photos to file-open results, keeping only the file name from the photo
 * path together with the photo bytes.
 */
using LannoDor.Client;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Extensions;

public static class TakeOrSelectPhotoResultExtensions
{
    public static OpenFileResult ToOpenFileResult(this TakeOrSelectPhotoResult photo) => new OpenFileResult()
        {
            FileName = Path.GetFileName(photo.Path),
            Data = photo.PhotoBytes
        };

    public static IEnumerable<OpenFileResult> ToOpenFileResults(this IEnumerable<TakeOrSelectPhotoResult> photos) => photos.Safe().Select(p => p.ToOpenFileResult());
}
