/*
 * Uploads locally stored sessions that are marked dirty to the stats service and then updates the
 * local store to match. SyncUp shares one in-flight run through _currentSync. Each run reads the
 * dirty rows from the account's stats database and sends them in batches, one batch after another.
 * After a successful batch, the dirty flag is cleared on still-open sessions and finished sessions
 * are deleted. A failed batch is only logged, so its rows stay dirty and a later run sends them
 * again.
 */
using LannoDor.Client;
using LannoDor.Client.Entities.Stats;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public partial class SessionService
{
    /// <summary>
    /// Holds the running sync so that overlapping callers await it instead of starting a second
    /// upload.
    /// </summary>
    Task? _currentSync;

    async Task SyncUp(bool useLock = true)
    {
        if (!_connectivityService.IsConnected) return;

        // A caller that joins an unfinished run gets that run's useLock setting, not its own.
        if (_currentSync is null || _currentSync.HasFinished())
            _currentSync = SyncUpInternal(useLock).Safe("Unable to sync sessions.");

        await _currentSync;
    }

    async Task SyncUpInternal(bool useLock)
    {
        if (_account is null) return;

        var statsDb = await _db.GetStatsDatabase(_account);
        var userSessionRepo = await statsDb.GetRepository<UserSession>();
        var sessions = await userSessionRepo.List(s => s.IsDirty);

        if (sessions.None()) return;

        var platform = _deviceInfo.GetPlatform();

        // let's decompose all these sessions in separate calls
        var batchSessions = sessions.Split(Constants.Sessions.MaxSessionsPerCall);

        // Batches are sent one at a time, and a failed batch does not stop the batches after it.
        foreach (var batchSession in batchSessions)
        {
            await SyncUpBatchSessions(userSessionRepo, batchSession, platform, useLock);
        }
    }

    async Task SyncUpBatchSessions(IRepository<UserSession> repo, IEnumerable<UserSession> sessions, Platform platform, bool useLock)
    {
        var sessionsToSync = sessions.Select(us => us.ToSessionDTO(platform)).ToList();
        var result = await _statsServiceClient.AddSessions(sessionsToSync);

        // The local store is changed only after the server accepts the batch; on failure the rows
        // keep IsDirty and a later sync retries them.
        if (result.IsSuccessful)
        {
            // remove dirty flag for successfully synced sessions first
            await RemoveDirtyFlag(repo, sessions, useLock);
            await DeleteCompletedSessions(repo, sessions);
        }
        else
        {
            LogSyncException(result.Exception, result.ErrorMessage, _account!.Id);
        }
    }

    async Task RemoveDirtyFlag(IRepository<UserSession> repo, IEnumerable<UserSession> sessions, bool useLock)
    {
        // Finished sessions are left alone here because DeleteCompletedSessions removes them right
        // after.
        var activeSessions = sessions.Where(s => !s.EndTime.HasValue).ToArray();

        if (activeSessions.None()) return;

        var activeSessionIds = activeSessions.Select(s => s.Id).ToArray();

        var lockEntered = false;
        try
        {
            // If the wait times out, the method still carries on, but it skips the release.
            if (useLock) lockEntered = await _sessionLock.WaitAsync(Constants.Sessions.SessionLockTimeout);
            // The rows are read again under the lock because the focus update loop may have
            // changed them while the upload was in flight.
            var currentSessions = await repo.List(activeSessionIds, ids => s => ids.Contains(s.Id));

            // Only sent copies that the comparer matches with their stored row lose the flag; a
            // row that does not match keeps its stored state, dirty flag included.
            var sessionsToUpdate = activeSessions
                .Intersect(currentSessions, new UserSessionDirtyEqualityComparer())
                .Do(s => s.IsDirty = false)
                .ToArray();

            await repo.UpdateAll(sessionsToUpdate);
        }
        finally
        {
            if (lockEntered) _sessionLock.Release();
        }
    }

    Task DeleteCompletedSessions(IRepository<UserSession> repo, IEnumerable<UserSession> sessions)
    {
        // Sessions with an end time are removed locally, keyed by Id, once the server has accepted
        // them.
        var sessionsToDelete = sessions.Where(s => s.EndTime != null).ToArray();

        return repo.DeleteAll(sessionsToDelete, s => s.Id);
    }

    private void LogSyncException(Exception? exception, string? errorMessage, Guid accountId)
    {
        // An exception takes priority over the error message, and the error message takes priority
        // over the plain text.
        if (exception != null)
        {
            _logger.Error(exception, "Unable to sync sessions for user {0}", accountId);
        }
        else if (!string.IsNullOrEmpty(errorMessage))
        {
            _logger.Error("Unable to sync sessions for user {0} with error message : {1}", accountId, errorMessage);
        }
        else
        {
            _logger.Error("Unable to sync sessions for user {0}", accountId);
        }
    }
}
