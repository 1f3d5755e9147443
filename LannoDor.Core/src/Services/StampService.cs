/*
 * Handles stamp images at three scopes: default stamps shared by every user, stamps stored under a
 * project, and stamps owned by the current or another user. Creating a stamp uploads its bytes to
 * blob storage at stamps/{id}{extension}. A PDF is stored as .pdf, and then a server-side export
 * is started and polled until it is done; any other file is stored as .jpg. URLs are built from a
 * storage base URL, the .jpg relative path and a shared access signature appended at the end. User
 * stamps are also registered with the user resource client once the upload has finished.
 */
using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public class StampService : IStampService
{
    private readonly ResourceServiceClient _resourceServiceClient;
    private readonly AzureBlobStorage _blobStorage;
    private readonly ILogger _logger;
    private readonly IPhotoManager _stampManager;
    private readonly IProjectServiceClient _projectServiceClient;
    private readonly IProjectService _projectService;
    private readonly UserResourceClient _userResourceClient;
    private readonly UserResourceService _userResourceService;
    private readonly IAccountService _accountService;
    /// <summary>
    /// This is resolved from the MvvmCross IoC container when the field initializer runs, so
    /// IDeviceInfo has to be registered before any StampService is constructed.
    /// </summary>
    protected readonly IDeviceInfo DeviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();

    public StampService(UserResourceClient userResourceClient, UserResourceService userResourceService, IProjectServiceClient projectServiceClient, IProjectService projectService, IAccountService accountService, ResourceServiceClient resourceServiceClient, AzureBlobStorage blobStorage, IPhotoManager stampManager, ILoggerFactory loggerFactory)
    {
        _userResourceClient = userResourceClient;
        _userResourceService = userResourceService;
        _projectServiceClient = projectServiceClient;
        _projectService = projectService;
        _accountService = accountService;
        _resourceServiceClient = resourceServiceClient;
        _blobStorage = blobStorage;
        _stampManager = stampManager;
        _logger = loggerFactory.GetLogger<StampService>();
    }

    public async Task<Stamp[]> GetDefaultStamps()
    {
        var response = await _resourceServiceClient.GetStamps();

        // On failure the error is logged and response.Throw() is called; Payload is returned only
        // after this check.
        if (!response.IsSuccessful)
        {
            _logger.Error("Unable to load default stamp list");
            response.Throw();
        }

        return response.Payload;
    }

    public async Task<string> GetDefaultStampUrl(Guid stampId)
    {
        // A fresh read signature is requested on every call; callers that build many URLs can use
        // the overload below and fetch the signature once.
        var sas = await _resourceServiceClient.GetSharedAccessSignatureForRead();

        return GetDefaultStampUrl(stampId, sas);
    }

    /// <summary>
    /// The signature is concatenated with no separator, so any query delimiter has to be part of
    /// it. Example: base + "/" + "stamps/&lt;id&gt;.jpg" + sas.
    /// </summary>
    public string GetDefaultStampUrl(Guid stampId, string sas)
        => _blobStorage.GetGlobalResourceUrl() + "/" + GetStampRelativeUrl(stampId) + sas;

    /// <summary>
    /// The URL builders rely on the default, so they always address the .jpg blob, even for stamps
    /// uploaded as .pdf.
    /// </summary>
    private string GetStampRelativeUrl(Guid stampId, string extension = ".jpg")
        => $"stamps/{stampId}{extension}";

    /// <summary>
    /// The comparison ignores case, so ".PDF" matches. Path.GetExtension includes the dot, and a
    /// name without an extension yields an empty string, which takes the JPEG branch.
    /// </summary>
    private bool IsPDF(string extension)
        => extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public async Task<OpenFileResult[]> SelectStampImport(object originatingView)
    {
        var selectedFiles = await _stampManager.ShowSelectFrom(originatingView);

        return selectedFiles.ToOpenFileResults().ToArray();
    }

    public async Task<OpenFileResult[]> SelectStampOneTime(bool fromGallery)
    {
        // The gallery picker is used when fromGallery is true; otherwise the general file picker
        // opens.
        var selectedFiles = fromGallery
            ? await _stampManager.SelectPhotosFromGallery()
            : await _stampManager.OpenFiles();

        return selectedFiles.ToOpenFileResults().ToArray();
    }

    public async Task<Guid> CreateProjectStamp(Guid projectId, string filename, byte[] data)
    {
        // The id is generated on the client before the upload, names the blob, and is returned to
        // the caller.
        var stampId = Guid.NewGuid();

        // For example, "plan.PDF" is uploaded to stamps/<id>.pdf and then exported, while
        // "logo.png" is uploaded to stamps/<id>.jpg with the image/jpeg type whatever its real
        // format.
        if (IsPDF(Path.GetExtension(filename)))
        {
            await UploadProjectStamp(projectId, stampId, data, ".pdf", "application/pdf");
            await ExportProjectStamp(projectId, stampId);
        }
        else
        {
            await UploadProjectStamp(projectId, stampId, data, ".jpg", "image/jpeg");
        }

        return stampId;
    }

    private async Task UploadProjectStamp(Guid projectId, Guid stampId, byte[] data, string extension = ".jpg", string mimeType = "image/jpeg")
    {
        var path = GetStampRelativeUrl(stampId, extension);

        try
        {
            await _blobStorage.UploadProjectResource(projectId, path, data, mimeType);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to upload stamp to blob storage for path '{0}'", path);
            // A bare throw rethrows the original exception with its stack after the path has been
            // logged.
            throw;
        }
    }

    private async Task ExportProjectStamp(Guid projectId, Guid stampId)
    {
        var exportResponse = await _projectServiceClient.ExportStamp(projectId, stampId);

        // The payload of the start call is the export job; its Id is what the loop polls.
        var exportStamp = exportResponse.Payload;

        // Fail is checked before each wait, so a failed job throws at once. Otherwise the job is
        // re-fetched every 500 ms until its status is Done.
        while (exportStamp.Status != ExportStatus.Done)
        {
            if (exportStamp.Status == ExportStatus.Fail)
            {
                throw new Exception("Failed to export stamp.");
            }

            await Task.Delay(500);
            var exportStampResponse = await _projectServiceClient.GetStampExport(projectId, exportStamp.Id);

            exportStamp = exportStampResponse.Payload;
        }
    }

    public async Task<string> GetProjectStampUrl(Guid projectId, Guid stampId)
    {
        // The project's storage info supplies both the container Uri and the Sas used below.
        var storageInfo = await _projectService.GetStorageInfo(projectId);

        return GetProjectStampUrl(projectId, stampId, storageInfo);
    }

    /// <summary>
    /// The project URL appends storageInfo.Sas directly, in the same way as the default stamp URL.
    /// </summary>
    public string GetProjectStampUrl(Guid projectId, Guid stampId, StorageInfo storageInfo)
        => _blobStorage.GetProjectResourceUrl(projectId, storageInfo.Uri) + "/" + GetStampRelativeUrl(stampId) + storageInfo.Sas;

    public async Task<UserStamp[]> GetUserStamps()
    {
        var response = await _userResourceClient.GetStamps();

        if (!response.IsSuccessful)
        {
            // The log records the current account id, so an account must be signed in when this
            // path runs.
            _logger.Error("Unable to load custom stamp list for user '{0}'", _accountService.Account.Id);
            response.Throw();
        }

        return response.Payload;
    }

    public async Task<UserStamp> CreateUserStamp(string fileExtension, byte[] data)
    {
        var stampId = Guid.NewGuid();

        // Unlike CreateProjectStamp, this method receives the extension itself rather than a
        // filename.
        if (IsPDF(fileExtension))
        {
            await UploadUserStamp(stampId, data, ".pdf", "application/pdf");
            await ExportUserStamp(stampId);
        }
        else
        {
            await UploadUserStamp(stampId, data, ".jpg", "image/jpeg");
        }

        // Registration runs only after the upload, and for PDFs the export, have completed.
        var response = await _userResourceClient.CreateStamp(stampId);

        if (!response.IsSuccessful)
        {
            _logger.Error("Unable to create user stamp Id '{0}'", stampId);
            response.Throw();
        }

        return response.Payload;
    }

    private async Task UploadUserStamp(Guid stampId, byte[] data, string extension = ".jpg", string mimeType = "image/jpeg")
    {
        var path = GetStampRelativeUrl(stampId, extension);

        try
        {
            // The blob goes under the current account's user resources.
            await _blobStorage.UploadUserResource(_accountService.Account.Id, path, data, mimeType);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to upload stamp to blob storage for path '{0}'", path);
            throw;
        }
    }

    private async Task ExportUserStamp(Guid stampId)
    {
        // This follows the same start-then-poll pattern as ExportProjectStamp, but through the
        // user resource client.
        var exportResponse = await _userResourceClient.ExportStamp(stampId);

        var exportStamp = exportResponse.Payload;

        while (exportStamp.Status != ExportStatus.Done)
        {
            if (exportStamp.Status == ExportStatus.Fail)
            {
                throw new Exception("Failed to export stamp.");
            }

            await Task.Delay(500);
            var exportStampResponse = await _userResourceClient.GetStampExport(exportStamp.Id);

            exportStamp = exportStampResponse.Payload;
        }
    }

    public async Task DeleteUserStamp(Guid stampId)
    {
        var response = await _userResourceClient.DeleteStamp(stampId);

        if (!response.IsSuccessful)
        {
            _logger.Error("Unable to delete stamp Id = '{0}'", stampId);
            response.Throw();
        }
    }

    public async Task<string> GetUserStampUrl(Guid stampId)
    {
        // The signature comes from UserResourceService, which caches it per user.
        var sas = await _userResourceService.GetSharedAccessSignatureForRead();

        return GetUserStampUrl(stampId, sas);
    }

    public async Task<string> GetUserStampUrl(Guid userId, Guid stampId)
    {
        // The cached signature is for the given user's resources, not the current account's.
        var sas = await _userResourceService.GetSharedAccessSignatureForRead(userId);

        return GetUserStampUrl(userId, stampId, sas);
    }

    public string GetUserStampUrl(Guid stampId, string sas)
        => _blobStorage.GetUserResourceUrl() + "/" + GetStampRelativeUrl(stampId) + sas;

    /// <summary>
    /// This builds on that user's base URL; it is private and is reached only through the async
    /// userId overload.
    /// </summary>
    private string GetUserStampUrl(Guid userId, Guid stampId, string sas)
        => _blobStorage.GetUserResourceUrl(userId) + "/" + GetStampRelativeUrl(stampId) + sas;
}
