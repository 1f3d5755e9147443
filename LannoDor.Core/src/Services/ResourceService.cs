/*
 * Reads resource data that sync has written to the common local database, namely timezones and the
 * web app base URL, and builds web links from the base URL. It also hands out a read shared access
 * signature token, which is kept in memory. A new token is fetched only when no cached one passes
 * the validity check, and the refresh is double-checked under a lock.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Database.Entities;
using SharedAccessSignature = LannoDor.Client.Entities.SharedAccessSignature;
using LannoDor.Settings;

using Timezone = LannoDor.Client.Entities.Timezone;

namespace LannoDor.Core.Services;

/// <inheritdoc cref="IResourceService"/>
public class ResourceService : IResourceService
{
    private SharedAccessSignature? _sas;

    private readonly IDatabaseService _databaseService;
    private readonly ResourceServiceClient _resourceClient;
    private readonly AsyncLock       _sasSyncLock = new AsyncLock();

    /// <summary>
    /// Service for reading resources from the Resource DB.
    /// </summary>
    public ResourceService(IDatabaseService databaseService, ResourceServiceClient resourceClient)
    {
        _databaseService  = databaseService;
        _resourceClient   = resourceClient;
    }

    public async Task<List<Timezone>> GetTimezones()
    {
        var commonDb     = await _databaseService.GetCommonDatabase();
        var timezoneRepo = await commonDb.GetRepository<Timezone>();

        return await timezoneRepo.Get();
    }

    public async Task<string?> GetWebAppBaseUrl()
    {
        var commonDb    = await _databaseService.GetCommonDatabase();
        var settingRepo = await commonDb.GetRepository<Setting>();

        var setting = await settingRepo.Find(AppConfig.WebAppBaseUrlSettingKey);

        // The setting row is written by the app-config step of resource sync under the same key.
        return setting!.Value;
    }

    public async Task<string?> GetSharedAccessSignatureForRead()
    {
        // This fast path returns a cached token without taking the lock.
        string? sas = GetValidSharedAccessSignatureToken();

        if (sas != null)
        {
            return sas;
        }

        // Refreshes are serialized so that concurrent callers holding an invalid token cause a
        // single fetch.
        using (await _sasSyncLock.LockAsync())
        {
            return await GetSharedAccessSignatureForReadInternal();
        }
    }

    private string? GetValidSharedAccessSignatureToken()
    {
        // The expiring-soon margin is passed to IsValid, and comparing with true also covers a
        // null _sas.
        if (_sas?.IsValid(Constants.UserResource.ReadSasExpiringSoon) == true)
        {
            return _sas.Token;
        }

        return null;
    }

    private async Task<string?> GetSharedAccessSignatureForReadInternal()
    {
        // This checks again after acquiring the lock, because a caller that held the lock earlier
        // may already have stored a fresh token.
        string? sas = GetValidSharedAccessSignatureToken();

        if (sas != null)
        {
            return sas;
        }

        sas = await _resourceClient.GetSharedAccessSignatureForRead();

        // Expiration is computed locally as the fetch time plus the configured duration, and is
        // not read from the token.
        var expiration = DateTimeOffset.Now.Add(Constants.UserResource.ReadSasExpiration);

        _sas = new SharedAccessSignature
        {
            Token      = sas,
            Expiration = expiration
        };

        return sas;
    }

    public async Task<string> GetDocumentViewerWebUrl(Guid orgId, Guid projectId, Guid? parentFolderId, Guid documentId)
    {
        // The folder URL always ends with a slash, so the result looks like
        // {folder}viewer/{documentId}.
        return $"{await GetFolderWebUrl(orgId, projectId, parentFolderId)}viewer/{documentId}";
    }

    public async Task<string?> GetFolderWebUrl(Guid orgId, Guid projectId, Guid? parentFolderId)
    {
        string? webAppBaseUrl = await GetWebAppBaseUrl();
        string basePath = $"{webAppBaseUrl}/{orgId}/{projectId}/documents";

        // This yields {base}/{org}/{project}/documents/{folder}/ for a folder and
        // {base}/{org}/{project}/documents/root/ when there is no parent.
        return parentFolderId.HasValue
                   ? $"{basePath}/{parentFolderId}/"
                   : $"{basePath}/root/";
    }
}
