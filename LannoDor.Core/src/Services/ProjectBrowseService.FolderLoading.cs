/*
 * Loads the folders and documents of a folder, a project root or a favorite into a fresh Context.
 * It picks between a full project sync and continuous online sync, depending on what the account
 * and connection allow. Each entry point cancels the previous load through the shared
 * _loadFilesCancellationTokenSource, which is swapped under _projectLock, so only the latest
 * request runs to completion. Loaded items reach the Context through SetFilesAndFolders.
 * Cancellations are logged at debug level, and other errors go to the exception handler service,
 * with _fileBrowseFailureRelay signalled when that service does not handle them.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using static LannoDor.Core.Extensions.TaskExtensions;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
{
    /// <summary>
    /// With a folder id, loads that folder's contents. With null, exits any locked project and
    /// loads the current project's top-level folders and documents, or loads nothing if no project
    /// is current.
    /// </summary>
    [ReportingSource(EnableAutomaticExceptionReporting = false)]
    public async Task<Context> SetFolder(Guid? folderIdParam)
    {
        var newContext = new Context();

        CancellationTokenSource cts;
        // Cancelling the old source before replacing it makes an in-flight SetFolder, SetProject
        // or SetFavorite stop at its next cancellation check. The lock keeps two overlapping calls
        // from both cancelling the same stale source and then overwriting each other's new one.
        lock (_projectLock)
        {
            _loadFilesCancellationTokenSource?.Cancel();
            _loadFilesCancellationTokenSource = cts = new CancellationTokenSource();
        }

        var token = cts.Token;

        try
        {
            // The project comes from the current context, not from the folder, so with no current
            // project executeSync is false and the sync branch is skipped.
            var project = _currentContext.ProjectId.HasValue ? await _projectService.GetSimpleProject(_currentContext.ProjectId.Value) : null;
            var executeSync = project != null && _accountService.CanAccountSync(_accountService.Account, _syncService.IsConnected);
            if (folderIdParam.HasValue)
            {
                Guid folderId = folderIdParam.Value;

                FolderFull? folder = null;

                // In sync mode the folder loads only when GetFirstOfflineParent returns null and
                // the project sync succeeds. Every other outcome returns an empty Context.
                if (executeSync)
                {
                    var item = await _documentDownloadService.GetFirstOfflineParent(folder!, _accountService.Account);
                    if (item is null)
                    {
                        var isSynced = await _globalSyncService.SyncProject(project!.Id, followScheduler: false);
                        if (isSynced)
                        {
                            // If the current project changed while the sync was awaited, the
                            // result is dropped instead of being shown under the wrong project.
                            if (_currentContext.ProjectId != project.Id) // e.g. sync project not completed yet
                            {
                                return newContext;
                            }

                            token.ThrowIfCancellationRequested();
                            folder = await _folderService.GetFolder(folderId, useDownload: true, token: token);
                            if (folder != null)
                            {
                                project = await _projectService.GetSimpleProject(project.Id); //project might be outdated because of manual sync
                                token.ThrowIfCancellationRequested();
                                await SetFilesAndFolders(folder.Folders, folder.Documents, project!, context: newContext, token: token);
                            }
                        }
                    }
                }
                else if (_accountService.CanGetOnlineData(_accountService.Account, _syncService.IsConnected))
                {
                    // On the online path the folder is fetched first, so continuous sync is driven
                    // by the folder's own ProjectId.
                    folder = await _folderService.GetFolder(folderId, useDownload: true, token: token);
                    if (folder != null)
                    {
                        await _projectContinuousSyncService.SynchronizeProject(folder.ProjectId, token);
                        token.ThrowIfCancellationRequested();
                        await SetFilesAndFolders(folder.Folders, folder.Documents, project!, context: newContext, token: token);
                    }
                }
            }
            else if (project is null)
            {
                // No folder and no current project: the locked project is exited and the returned
                // Context stays empty.
                await _projectContinuousSyncService.ExitLockedProject();
            }
            else
            {
                // Root of the current project: the locked project is exited first, then the
                // project is synchronized and its top-level folders and documents are loaded.
                await _projectContinuousSyncService.ExitLockedProject();
                await _projectContinuousSyncService.SynchronizeProject(project.Id, token);

                token.ThrowIfCancellationRequested();

                await SetFilesAndFolders(project.Folders, project.Documents, project, context: newContext, token: token);
            }
        }
        catch (Exception ex)
        {
            // A cancellation is expected whenever a newer call replaces the token, so it is logged
            // at debug level and never reported as a failure.
            var isOperationCanceledException = ex.IsOperationCanceledException();
            Logger.Log(isOperationCanceledException ? LogLevel.Debug : LogLevel.Error, new LogContext(ex.Message, nameof(ProjectBrowseService), nameof(SetFolder)));

            // The failure relay fires only for non-cancellation errors that the handler could not
            // turn into a user-facing message.
            if (!isOperationCanceledException && !_exceptionHandlerService.TryHandleUserFriendlyExceptions(ex, executeAsync: true))
            {
                _fileBrowseFailureRelay.OnNext();
            }
        }

        return newContext;
    }

    /// <summary>
    /// Loads a project's top-level folders and documents into a new Context. The full project is
    /// fetched with useDownload either after a successful sync or after continuous sync when only
    /// online data is allowed. When neither is allowed, the Context stays empty.
    /// </summary>
    [ReportingSource(EnableAutomaticExceptionReporting = false)]
    public async Task<Context> SetProject(Guid projectId)
    {
        var newContext = new Context();

        CancellationTokenSource cts;

        lock (_projectLock)
        {
            _loadFilesCancellationTokenSource?.Cancel();
            _loadFilesCancellationTokenSource = cts = new CancellationTokenSource();
        }

        var token = cts.Token;

        try
        {
            var executeSync = _accountService.CanAccountSync(_accountService.Account, _syncService.IsConnected);
            if (executeSync)
            {
                var isSynced = await _globalSyncService.SyncProject(projectId, followScheduler: false);
                if (isSynced)
                {
                    // The project switch may have happened while SyncProject was awaited;
                    // returning the empty Context keeps stale items out of the new view.
                    if (_currentContext.ProjectId != projectId) // e.g. sync project not completed yet
                    {
                        return newContext;
                    }

                    token.ThrowIfCancellationRequested();
                    ProjectFull? project = await _projectService.GetProject(projectId, useDownload: true, token: token);

                    token.ThrowIfCancellationRequested();
                    await SetFilesAndFolders(project.Folders, project.Documents, project, context: newContext, token: token);
                }
            }
            else if (_accountService.CanGetOnlineData(_accountService.Account, _syncService.IsConnected))
            {
                await _projectContinuousSyncService.SynchronizeProject(projectId, token);
                token.ThrowIfCancellationRequested();
                ProjectFull? project = await _projectService.GetProject(projectId, useDownload: true, token: token);

                token.ThrowIfCancellationRequested();
                await SetFilesAndFolders(project.Folders, project.Documents, project, context: newContext, token: token);
            }
        }
        catch (Exception ex)
        {
            var isOperationCanceledException = ex.IsOperationCanceledException();
            Logger.Log(isOperationCanceledException ? LogLevel.Debug : LogLevel.Error, new LogContext(ex.Message, nameof(ProjectBrowseService), nameof(SetProject)));

            if (!isOperationCanceledException && !_exceptionHandlerService.TryHandleUserFriendlyExceptions(ex, executeAsync: true))
            {
                _fileBrowseFailureRelay.OnNext();
            }
        }
        return newContext;
    }

    /// <summary>
    /// Follows the same flow as SetProject, but the listed folders and documents come from the
    /// favorite, and the simple project is fetched only to go with them. A missing favorite leaves
    /// the Context empty.
    /// </summary>
    [ReportingSource(EnableAutomaticExceptionReporting = false)]
    public async Task<Context> SetFavorite(Guid projectId, Guid favoriteId)
    {
        var newContext = new Context();

        CancellationTokenSource cts;
        lock (_projectLock)
        {
            _loadFilesCancellationTokenSource?.Cancel();
            _loadFilesCancellationTokenSource = cts = new CancellationTokenSource();
        }

        var token = cts.Token;

        try
        {
            var executeSync = _accountService.CanAccountSync(_accountService.Account, _syncService.IsConnected);
            if (executeSync)
            {
                var isSynced = await _globalSyncService.SyncProject(projectId, followScheduler: false);
                if (isSynced)
                {
                    if (_currentContext.ProjectId != projectId) // e.g. sync project not completed yet
                    {
                        return newContext;
                    }

                    token.ThrowIfCancellationRequested();
                    var favorite = await _favoriteQueryService.GetFavorite(favoriteId);
                    if (favorite != null)
                    {
                        var project = await _projectService.GetSimpleProject(projectId);
                        token.ThrowIfCancellationRequested();
                        await SetFilesAndFolders(favorite.Folders, favorite.Documents, project, context: newContext, token: token);
                    }
                }
            }
            else if (_accountService.CanGetOnlineData(_accountService.Account, _syncService.IsConnected))
            {
                await _projectContinuousSyncService.SynchronizeProject(projectId, token);
                token.ThrowIfCancellationRequested();
                var favorite = await _favoriteQueryService.GetFavorite(favoriteId);
                if (favorite != null)
                {
                    var project = await _projectService.GetSimpleProject(projectId);
                    token.ThrowIfCancellationRequested();
                    await SetFilesAndFolders(favorite.Folders, favorite.Documents, project, context: newContext, token: token);
                }
            }
        }
        catch (Exception ex)
        {
            var isOperationCanceledException = ex.IsOperationCanceledException();
            Logger.Log(isOperationCanceledException ? LogLevel.Debug : LogLevel.Error, new LogContext(ex.Message, nameof(ProjectBrowseService), nameof(SetFavorite)));

            if (!isOperationCanceledException && !_exceptionHandlerService.TryHandleUserFriendlyExceptions(ex, executeAsync: true))
            {
                _fileBrowseFailureRelay.OnNext();
            }
        }
        return newContext;
    }
}
