/*
 * Caches read shared access signatures per user id, so that building URLs does not request a new
 * token each time. A lookup first checks the cache without locking. On a miss or a near-expiry
 * token, it takes one async lock, checks again, asks the client for a token and stores it with a
 * locally computed expiration. The current user and other users share one cache and one lock,
 * while upload signatures pass straight through uncached.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Settings;
using System.Collections.Concurrent;

namespace LannoDor.Core.Services;

public class UserResourceService
{
    private readonly UserResourceClient _userResourceClient;
    private readonly IAccountService _accountService;

    // The key is a userId
    private readonly AsyncLock _sasSyncLock = new AsyncLock();
    /// <summary>
    /// The update path of AddOrUpdate changes the stored instance in place.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SharedAccessSignature> _sasDictionary = new ConcurrentDictionary<Guid, SharedAccessSignature>();

    public UserResourceService(UserResourceClient userResourceClient, IAccountService accountService)
    {
        _userResourceClient = userResourceClient;
        _accountService = accountService;
    }

    public async Task<string> GetSharedAccessSignatureForRead()
    {
        var userId = _accountService.Account.Id;

        // The current-user provider ignores its id argument, but the account id still keys the
        // cache entry.
        return await GetSharedAccessSignatureForRead(userId, _ => _userResourceClient.GetSharedAccessSignatureForRead());
    }

    /// <summary>
    /// Method should only be used for the purpose of reading another user's resources
    /// </summary>
    /// <param name="userId">UserId of another user to read resources on their behalf</param>
    public async Task<string> GetSharedAccessSignatureForRead(Guid userId)
    {
        return await GetSharedAccessSignatureForRead(userId, id => _userResourceClient.GetSharedAccessSignatureForRead(id));
    }

    async Task<string> GetSharedAccessSignatureForRead(Guid userId, Func<Guid, Task<string>> sasProvider)
    {
        // Attempt to get an already valid token; avoids running sync lock every time
        var sas = GetValidSharedAccessSignatureTokenForUser(userId);
        if (sas is not null)
        {
            return sas;
        }

        // A single lock covers every user, so refreshes for different users wait on one another.
        using (await _sasSyncLock.LockAsync())
        {
            return await GetSharedAccessSignatureForReadInternal(userId, sasProvider);
        }
    }

    string GetValidSharedAccessSignatureTokenForUser(Guid userId)
    {
        if (_sasDictionary.ContainsKey(userId))
        {
            var sas = _sasDictionary[userId];

            // A token counts as usable only while IsValid passes with the ReadSasExpiringSoon
            // margin, so tokens close to expiry are refreshed early.
            if (sas.IsValid(Constants.UserResource.ReadSasExpiringSoon))
            {
                return sas.Token;
            }
        }

        return null;
    }

    async Task<string> GetSharedAccessSignatureForReadInternal(Guid userId, Func<Guid, Task<string>> sasProvider)
    {
        // Another task could have updated the dictionary
        var sas = GetValidSharedAccessSignatureTokenForUser(userId);

        if (sas is not null)
        {
            return sas;
        }

        sas = await sasProvider(userId);

        // The expiration is measured from the moment the token arrives on the client.
        var expiration = DateTimeOffset.Now.Add(Constants.UserResource.ReadSasExpiration);

        _sasDictionary.AddOrUpdate(userId, new SharedAccessSignature
        {
            Token = sas,
            Expiration = expiration
        }, (key, existingSas) =>
        {
            existingSas.Token = sas;
            existingSas.Expiration = expiration;

            return existingSas;
        });

        return sas;
    }

    public async Task<string> GetSharedAccessSignatureForResourceUploadBlob(string path)
    {
        // Upload signatures are requested from the client on every call and are never cached.
        return await _userResourceClient.GetSharedAccessSignatureForResourceUploadBlob(path);
    }
}
