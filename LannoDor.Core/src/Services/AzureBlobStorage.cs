/*
 * Reads and writes single blobs in Azure storage for projects and users, and builds resource URLs.
 * Each public upload or download hands three providers to a private helper. The helper awaits the
 * storage URI, takes the container name and awaits a SAS token, in that order, then gets a
 * BlobClient from GetBlob and transfers the data. Project blobs live in container
 * "content-{projectId}" and user blobs in "user-{userId}", under a "resources/" prefix, except
 * original documents. The URL helpers at the end build the same container and resources paths as
 * plain strings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Services;

/// <summary>
/// Manages services for access token and blob storage URLs.
/// </summary>
public class AzureBlobStorage
{
    private readonly IProjectService _projectService;
    private readonly IAccountService _accountService;
    private readonly UserResourceService _userResourceService;

    public AzureBlobStorage(
        IProjectService projectService,
        IAccountService accountService,
        UserResourceService userResourceService)
    {
        _projectService = projectService;
        _accountService = accountService;
        _userResourceService = userResourceService;
    }

    public Task UploadProjectResource(Guid projectId, string path, byte[] data, string contentType)
    {
        return Upload(
            () => _projectService.GetStorageUri(projectId),
            () => GetProjectContainer(projectId),
            () => _projectService.GetSharedAccessSignatureForResourceUploadBlob(projectId, path),
            $"resources/{path}",
            data,
            contentType);
    }

    public Task UploadProjectResource(Guid projectId, string path, string sourcePath)
    {
        return Upload(
            () => _projectService.GetStorageUri(projectId),
            () => GetProjectContainer(projectId),
            () => _projectService.GetSharedAccessSignatureForResourceUploadBlob(projectId, path),
            $"resources/{path}",
            sourcePath);
    }

    public Task DownloadProjectResource(Guid projectId, string path, Stream target)
    {
        return Download(
            () => _projectService.GetStorageUri(projectId),
            () => GetProjectContainer(projectId),
            () => _projectService.GetOrUpdateSharedAccessToken(projectId),
            $"resources/{path}",
            target);
    }

    public Task DownloadOriginalDocument(Guid projectId, Guid documentId, string fileExtension, Stream target)
    {
        return Download(
            () => _projectService.GetStorageUri(projectId),
            () => GetProjectContainer(projectId),
            () => _projectService.GetOrUpdateSharedAccessToken(projectId),
            $"{documentId}/original{fileExtension}",
            target);
    }

    public Task UploadUserResource(Guid userId, string path, byte[] data, string contentType)
    {
        return Upload(
            () => Task.FromResult(_accountService.Account!.StorageUri),
            () => GetUserContainer(userId),
            () => _userResourceService.GetSharedAccessSignatureForResourceUploadBlob(path),
            $"resources/{path}",
            data,
            contentType);
    }

    public Task Upload(string url, string path)
    {
        // The URL is used as is with no credential, so any authorization has to be part of the URL
        // itself.
        var blob = new BlobClient(new Uri(url));
        return blob.UploadAsync(path);
    }

    private async Task Upload(
        Func<Task<Uri>> storageUriProvider,
        Func<string> containerNameProvider,
        Func<Task<string>> sasProvider,
        string path,
        byte[] data,
        string contentType)
    {
        var storageUri = await storageUriProvider();
        var containerName = containerNameProvider();
        var sas = await sasProvider();

        var blob = GetBlob(storageUri, containerName, path, sas);
        await blob.UploadAsync(data, contentType);
    }

    private async Task Upload(
        Func<Task<Uri>> storageUriProvider,
        Func<string> containerNameProvider,
        Func<Task<string>> sasProvider,
        string path,
        string sourcePath)
    {
        var storageUri = await storageUriProvider();
        var containerName = containerNameProvider();
        var sas = await sasProvider();

        var blob = GetBlob(storageUri, containerName, path, sas);
        await blob.UploadAsync(sourcePath);
    }

    private async Task Download(
        Func<Task<Uri>> storageUriProvider,
        Func<string> containerNameProvider,
        Func<Task<string>> sasProvider,
        string path,
        Stream target)
    {
        var storageUri = await storageUriProvider();
        var containerName = containerNameProvider();
        var sas = await sasProvider();

        var blob = GetBlob(storageUri, containerName, path, sas);
        await blob.DownloadToAsync(target);
    }

    private BlobClient GetBlob(Uri uri, string containerName, string path, string sas)
    {
        // A new service client is built on every call, so each transfer uses the SAS fetched just
        // before it.
        var credential = new AzureSasCredential(sas);
        var blobService = new BlobServiceClient(uri, credential);
        var container = blobService.GetBlobContainerClient(containerName);
        return container.GetBlobClient(path);
    }

    public string GetUserResourceUrl() => GetUserResourceUrl(_accountService.Account!.Id);
    public string GetUserResourceUrl(Guid userId) => $"{_accountService.Account!.StorageUri}{GetUserContainer(userId)}/resources";

    public string GetProjectResourceUrl(Guid projectId, Uri storageUri) => $"{storageUri}{GetProjectContainer(projectId)}/resources";

    public string GetGlobalResourceUrl() => $"{_accountService.Account!.StorageUri}resources";

    private string GetProjectContainer(Guid projectId) => $"content-{projectId}";
    private string GetUserContainer(Guid userId) => $"user-{userId}";
}
