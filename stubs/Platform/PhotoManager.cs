// Stands for the platform's IPhotoManager: the camera, the gallery and the file picker hand back
// the image files queued with Pick (none queued: the user cancelled).
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class PhotoManager : FileManager, IPhotoManager
{
    public PhotoManager(IStorageLocationService storageLocationService) : base(storageLocationService)
    {
    }

    public Task<TakeOrSelectPhotoResult[]> TakePhoto() => Task.FromResult(Results(true));

    public async Task<byte[]> PhotoToBytes(string path) => await File.ReadAllBytesAsync(path);

    public Task<TakeOrSelectPhotoResult[]> SelectPhotosFromGallery() => Task.FromResult(Results(false));

    public Task<TakeOrSelectPhotoResult[]> OpenFiles() => Task.FromResult(Results(false));

    public Task<TakeOrSelectPhotoResult[]> ShowSelectFrom(object originatingView) => Task.FromResult(Results(false));

    private TakeOrSelectPhotoResult[] Results(bool fromCamera) => NextPick().Select(p => new TakeOrSelectPhotoResult
    {
        PhotoBytes = File.ReadAllBytes(p),
        IsFromCamera = fromCamera,
        Path = Path.GetFullPath(p),
        OriginalFileName = Path.GetFileName(p),
        TakenOn = File.GetLastWriteTimeUtc(p),
    }).ToArray();
}
