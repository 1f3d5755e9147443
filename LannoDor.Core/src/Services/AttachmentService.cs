/*
 * Copies a picked file into the app's persistent data folder, records it as pending in the common
 * database's AttachmentUpload table, and later pushes pending files to project blob storage
 * through AzureBlobStorage. The local file name and the remote path are both built from the
 * attachment id plus its extension, so SaveAttachment, the upload pass and DownloadAttachment all
 * address the same attachment. An entry is removed once its upload succeeds or its local file is
 * gone. A failed upload leaves both the entry and the file in place for the next UploadPendings
 * call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public class AttachmentService : IAttachmentService
{
    private readonly IDatabaseService _databaseService;
    private readonly IFileManager _fileManager;
    private readonly IStorageLocationService _storageLocationService;
    private readonly IConnectivityService _connectivityService;
    private readonly AzureBlobStorage _storageService;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the running or last upload pass, so concurrent UploadPendings callers await one pass
    /// instead of starting a second.
    /// </summary>
    private Task? _currentUploadPendings;

    public AttachmentService(
        IDatabaseService databaseService,
        IFileManager fileManager,
        IStorageLocationService storageLocationService,
        IConnectivityService connectivityService,
        AzureBlobStorage storageService,
        ILoggerFactory loggerFactory)
    {
        _databaseService = databaseService;
        _fileManager = fileManager;
        _storageLocationService = storageLocationService;
        _connectivityService = connectivityService;
        _storageService = storageService;
        _logger = loggerFactory.GetLogger<AttachmentService>();
    }

    public async Task SaveAttachment(Guid id, Guid projectId, SelectFileResult file)
    {
        var localPath = GetLocalPath(id, file.Extension);
        // The copy comes before queuing, so if it throws nothing is queued for this id.
        await _fileManager.CopyFile(file.FullPath, localPath);
        await QueueForUpload(id, projectId, file.Extension);
    }

    private async Task QueueForUpload(Guid id, Guid projectId, string extension)
    {
        var repo = await GetUploadRepository();
        var upload = await repo.Find(id);
        if (upload == null)
            upload = new AttachmentUpload()
            {
                Id = id,
                ProjectId = projectId,
                Extension = extension,
                DateAdded = DateTimeOffset.Now
            };
        else
        {
            // Saving an already queued id keeps the existing entry and only increments RetryCount;
            // ProjectId and Extension from the first save stay unchanged.
            upload.RetryCount++;
        }

        await repo.InsertOrUpdate(upload);
    }
    
    public async Task DownloadAttachment(Guid id, Guid projectId, string targetPath)
    {
        // The extension is taken from the target name, e.g. "photo.jpg" gives ".jpg". It must
        // match the one used when saving, or the blob path points to a different blob.
        string extension = Path.GetExtension(targetPath);
        var url = GetUrl(id, extension);

        // FileMode.Create creates or truncates the target. The stream is disposed when the method
        // ends, after the download has been awaited.
        using var stream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
        await _storageService.DownloadProjectResource(projectId, url, stream);
    }

    public Task DownloadAttachment(Guid id, Guid projectId, string filename, Stream target)
    {
        var extension = Path.GetExtension(filename);
        var url = GetUrl(id, extension);

        return _storageService.DownloadProjectResource(projectId, url, target);
    }

    /// <summary>
    /// The path is relative to the project container. AzureBlobStorage prefixes "resources/", so
    /// for ".pdf" the blob becomes "resources/attachments/{id}.pdf" in container
    /// "content-{projectId}".
    /// </summary>
    private string GetUrl(Guid id, string extension) => $"attachments/{id}{extension}";

    private string GetLocalPath(Guid id, string extension)
        => Path.Combine(_storageLocationService.GetPersistentDataPath(), id.ToString()) + extension;

    private async Task<IRepository<AttachmentUpload>> GetUploadRepository()
    {
        var commonDb = await _databaseService.GetCommonDatabase();
        return await commonDb.GetRepository<AttachmentUpload>();
    }

    public async Task UploadPendings()
    {
        // Offline calls return at once and leave every entry queued.
        if (!_connectivityService.IsConnected)
        {
            return;
        }

        // A new pass starts when there is none or the previous one has finished in any way,
        // whether completed, faulted or cancelled. Otherwise the caller joins the pass that is
        // still running.
        if (_currentUploadPendings is not { IsCompleted: false, IsFaulted: false }
            || _currentUploadPendings.IsCanceled)
        {
            _currentUploadPendings = UploadPendingsInternal();
        }

        await _currentUploadPendings;
    }

    private async Task UploadPendingsInternal()
    {
        var repo = await GetUploadRepository();
        var pendingUploads = await repo.List(null);
        if (pendingUploads.Count > 0)
        {
            _logger.Info($"Trying to upload {pendingUploads.Count} attachments.");
        }

        // Entries are uploaded one after another. Storage errors are caught inside Upload, so one
        // failing blob does not stop the loop.
        foreach (var pendingUpload in pendingUploads)
        {
            await Upload(pendingUpload);
        }
    }

    private async Task Upload(AttachmentUpload attachment)
    {
        var localPath = GetLocalPath(attachment.Id, attachment.Extension);

        if (!_fileManager.FileExists(localPath))
        {
            _logger.Warn(
                $"Did not upload attachment {attachment.Id} in project {attachment.ProjectId} to Azure as the file at {localPath} does not exist anymore.");
            // A missing local file can never be uploaded, so its entry is dropped rather than
            // retried on every pass.
            await RemoveFromUpload(attachment.Id);
            return;
        }

        _logger.Info($"Start of Azure upload for attachment {attachment.Id} in project {attachment.ProjectId}");

        try
        {
            string url = GetUrl(attachment.Id, attachment.Extension);
            await _storageService.UploadProjectResource(attachment.ProjectId, url, localPath);
        }
        catch (Exception e)
        {
            _logger.Warn(e,
                $"Upload to Azure failed for attachment {attachment.Id} in project {attachment.ProjectId}, could be that the currently logged in user doesn't have access to the project.");
            // The entry and the local file are kept, so the next pass retries this upload.
            // RetryCount is not changed here.
            return;
        }

        _logger.Info($"Upload to Azure succeeded for attachment {attachment.Id} in project {attachment.ProjectId}");
        // The entry is removed before the delete, so a failed delete only leaves a stray local
        // file and no queued entry.
        await RemoveFromUpload(attachment.Id);

        if (!_fileManager.DeleteFile(localPath))
        {
            _logger.Warn(
                $"Unable to delete local file for attachment {attachment.Id} in project {attachment.ProjectId}. File has been uploaded and is no longer needed.");
        }
    }

    private async Task RemoveFromUpload(Guid id)
    {
        IRepository<AttachmentUpload> repository = await GetUploadRepository();
        await repository.DeleteByKey(id);
    }
}
