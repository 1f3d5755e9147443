/*
 * Uploads locally saved photos to project blob storage, working from a queue of pending uploads
 * kept in the common database, and then moves each uploaded file into the download cache. When a
 * photo is saved, Enqueue adds it to the queue on a background task. Later, CheckAndUploadPendings
 * reads the whole queue and uploads the entries one at a time, and concurrent callers share a
 * single running pass. After a successful upload the code requests a thumbnail job, fills in the
 * view model's remote URL if it has none, moves the file into the cache and only then removes the
 * queue entry. A failed transfer leaves its entry queued for the next pass, and FileUploading
 * counts the transfers in progress.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class PhotoService
{
    /// <summary>
    /// Count of uploads currently in progress. The private setter clamps negative values to zero,
    /// so an extra decrement cannot push it below zero.
    /// </summary>
    public int FileUploading
    {
        get => _fileUploading;
        private set
        {
            if (value < 0)
            {
                value = 0;
            }
            _fileUploading = value;
        }
    }

    private int _fileUploading;
    private Task? _currentUploadPendings;

    public async Task CheckAndUploadPendings()
    {
        if (!_connectivityService.IsConnected)
        {
            return;
        }

        // A new pass starts only when there is no previous pass or the previous one completed,
        // faulted or was cancelled. A caller arriving while a pass is running awaits that same
        // task, so two loops never work through the same queue at once.
        if (_currentUploadPendings is not { IsCompleted: false, IsFaulted: false }
            || _currentUploadPendings.IsCanceled)
        {
            _currentUploadPendings = CheckAndUploadPendingsInternal();
        }

        // Awaiting the shared task means an exception from the running pass reaches every caller
        // waiting on it.
        await _currentUploadPendings;
    }

    private async Task CheckAndUploadPendingsInternal()
    {
        var pendingPhotoUploadRepo = await GetUploadRepository();
        var pendingUploads = await pendingPhotoUploadRepo.List(null);

        if (pendingUploads.Count > 0)
        {
            _logger.Info($"Trying to upload {pendingUploads.Count} photos");
        }

        foreach (var pendingUpload in pendingUploads)
        {
            // Entries are uploaded sequentially, each awaited before the next. A failure in the
            // transfer or the thumbnail request is caught inside Upload, so it does not stop the
            // loop.
            await Upload(pendingUpload.ProjectId, pendingUpload.Id);
        }
    }

    private async Task Upload(Guid projectId, Guid photoId)
    {
        // The counter goes up before the file check, so each of the three return paths below
        // decrements it exactly once.
        FileUploading++;

        var localPath = GetLocalPath(photoId);
        // If the local file is gone there is nothing left to send, and retrying cannot succeed, so
        // the queue entry is dropped instead of being left for retry.
        if (!_photoManager.FileExists(localPath))
        {
            _logger.Warn($"Did not upload photo {photoId} in project {projectId} to Azure as the file at {localPath} does not exist anymore");
            FileUploading--;
            await RemoveFromUpload(photoId);
            return;
        }

        _logger.Info($"Start of Azure upload for photo {photoId} and project {projectId}");

        try
        {
            await _storageService.UploadProjectResource(projectId, GetPhotoUrl(photoId), await _photoManager.PhotoToBytes(localPath), "application/image");
            // The thumbnail request sits inside the same try block, so a failure there also counts
            // as a failed upload and the whole photo is sent again on the next pass.
            await _projectService.NotifyGenerateThumbnailJob(projectId, photoId);
        }
        catch (Exception e)
        {
            _logger.Warn(e, $"Upload to Azure failed for photo {photoId} and project {projectId}, could be that the currently logged in user doesn't have access to the project");
            FileUploading--;
            // Let the next sync try to upload this again
            return;
        }

        _logger.Info($"Upload to Azure succeeded for photo {photoId} and project {projectId}");
        // The counter is decremented before the bookkeeping steps, so it reflects only the network
        // transfer.
        FileUploading--;

        // Removing the queue entry is the last step, so if an earlier step throws the entry stays
        // queued. If the file was already moved to the cache, the next pass finds it missing and
        // drops the entry.
        await UpdateUploadState(projectId, photoId);
        await MoveToCache(projectId, photoId);
        await RemoveFromUpload(photoId);
    }

    private async Task UpdateUploadState(Guid projectId, Guid photoId)
    {
        var photo = PhotoViewModels.FirstOrDefault(p => p.Id == photoId);
        if (photo is not null // photo may not even be in the view models list (eg if it was added in the background)
            && photo.Url == null)
        {
            var storageInfo = await _projectService.GetStorageInfo(projectId);
            photo.Url = GetFullAzureStoragePhotoUrl(projectId, photoId, storageInfo);
        }
    }

    private async Task MoveToCache(Guid projectId, Guid photoId)
    {
        var storageInfo = await _projectService.GetStorageInfo(projectId);
        var httpSource = GetFullAzureStoragePhotoUrl(projectId, photoId, storageInfo);
        // The cache entry is keyed by the full blob URL, with the Sas string appended, built by
        // the same helper that DownloadOfflinePhotosForProject uses when it requests cached files.
        var imageCachePath = _lannoDorFileDownloadCache.MoveToCache(httpSource, GetLocalPath(photoId));
        // The file has been moved, so update the world about its cached path
        _messenger.Publish(new RefreshPhotoMessage(this, photoId, imageCachePath));
        // Clear the local path in the photo as well, in case something decides to use it instead of the cached path
        var photoVm = PhotoViewModels.FirstOrDefault(vm => vm.Id == photoId);
        if (photoVm == null)
        {
            return;
        }
        photoVm.LocalImagePath = null;
    }

    #region Operations

    /// <summary>
    /// Runs in the background and is not awaited, so SavePhoto returns before the queue write
    /// finishes. The photo is only queued here; a later CheckAndUploadPendings pass uploads it.
    /// </summary>
    private void Enqueue(ImageResult imageResult, Guid projectId)
    {
        Task.Run(async () =>
        {
            await QueueForUpload(projectId, imageResult.Id);
        }).FireAndForget();
    }

    private async Task QueueForUpload(Guid projectId, Guid photoId)
    {
        var pendingPhotoUploadRepo = await GetUploadRepository();
        var existingUpload = await pendingPhotoUploadRepo.Find(photoId);
        // Records are keyed by photo id. Queuing an id that is already present bumps its
        // RetryCount instead of adding a second record.
        if (existingUpload == null)
            existingUpload = new PhotoUpload {Id = photoId, ProjectId = projectId, DateAdded = DateTimeOffset.Now};
        else
        {
            // This should never happen
            existingUpload.RetryCount++;
        }
        await pendingPhotoUploadRepo.InsertOrUpdate(existingUpload);
    }

    private async Task RemoveFromUpload(Guid photoId)
    {
        var repository = await GetUploadRepository();
        await repository.DeleteByKey(photoId);
    }

    /// <summary>
    /// Each id loses both its queue entry and its local file, so a photo deleted before upload is
    /// never sent by a later pass.
    /// </summary>
    private async Task DeletePendingUploadPhotos(IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
        {
            await RemoveFromUpload(id);
            var localPath = GetLocalPath(id);
            _photoManager.DeleteFile(localPath);
        }
    }

    /// <summary>
    /// The upload queue lives in the common database, not in the per-user database that holds
    /// annotations and documents.
    /// </summary>
    private async Task<IRepository<PhotoUpload>> GetUploadRepository()
    {
        var commonDb = await _databaseService.GetCommonDatabase();

        return await commonDb.GetRepository<PhotoUpload>();
    }

    #endregion
}
