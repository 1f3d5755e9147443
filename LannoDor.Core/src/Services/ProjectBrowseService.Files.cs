/*
 * Loads the item list for the current browse context (a folder, a favorite or the project root),
 * builds and sorts folder and document view models off the UI thread, and publishes them on the
 * main thread. RefreshFilesAndFolders picks a branch, and each branch fetches its data, calls
 * SetFilesAndFolders and then starts a sync for that context. A shared CancellationDisposable ties
 * each refresh to the latest call. Message handlers keep the flags of documents already in the
 * list in step with annotation, takeoff, workflow and issue updates, and filter updates reload
 * versions or tags.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Logging;
using Folder = LannoDor.Client.Entities.Folder;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
{
    /// <summary>
    /// Seeded with a message whose flag is false, so subscribers start with no empty-list message
    /// before any load has finished.
    /// </summary>
    private readonly ISubject<EmptyFolderMessage> _emptyFoldersList = new BehaviorSubject<EmptyFolderMessage>(new EmptyFolderMessage(false, null));

    private async Task RefreshFilesAndFolders(CancellationToken ct, Context context, bool executeSync, SearchLocationSettings? settings = null)
    {
        // The refresh stops if either the caller's token or the fresh token is cancelled; the
        // fresh token is cancelled when its CancellationDisposable is disposed.
        var token = CancellationTokenSource.CreateLinkedTokenSource(ct, ResetDisposableForSettingFilesAndFolders()).Token;

        // Whether the project is already stored decides two things: whether the full overlay is
        // shown, and whether the branches treat this as an initial sync and await it.
        var projectAlreadyLoaded = await _projectSyncService.ProjectDataExists(context.ProjectId, token);

        // The overlay stays up until the using block ends, that is, until the branch below (and,
        // on an initial load, its awaited sync) has finished.
        using (Mvx.IoCProvider!.Resolve<ILoadingOverlay>().Show(showStatusBar: false, showOverlay: !projectAlreadyLoaded, text: Localize("progress_loading_project_initial")))
        {
            token.ThrowIfCancellationRequested();

            // Ensure we're on a background thread, especially because of larger projects (32k docs)
            // sorting can be slow on the UI thread
            await Task.Run(async () =>
            {
                // With filters or a keyword search active, SearchAndFilterFiles is used instead,
                // and this method requests no sync.
                if (!HasActiveFilters() && !await HasActiveKeywordSearch())
                {
                    if (context.FolderId.HasValue)
                    {
                        await RefreshFilesAndFoldersOfFolder(token, context, executeSync, !projectAlreadyLoaded);
                    }
                    else if (context.FavoriteId.HasValue)
                    {
                        await RefreshFilesAndFoldersOfFavorite(token, context, executeSync, !projectAlreadyLoaded);
                    }
                    else
                    {
                        await RefreshFilesAndFoldersOfProject(token, context, executeSync, !projectAlreadyLoaded);

                        token.ThrowIfCancellationRequested();

                        // Only the project-root branch requests a global manual sync here; the
                        // folder and favorite branches start their own sync inside their methods.
                        if (executeSync)
                        {
                            _globalSyncService.RequestManualSync(false, true);
                        }
                    }
                }
                else
                {
                    // if we are filtering, we should only request the documents 'as usual'.
                    await SearchAndFilterFiles(settings, token, context);
                }
            }, token);
        }
    }

    /// <summary>
    /// Any exception, including one from a lookup, is logged and swallowed, so no new name is
    /// published in that case.
    /// </summary>
    private async Task SetCurrentContextName(Guid projectId, Guid? folderId, Guid? favoriteId)
    {
        try
        {
            if (folderId is not null)
            {
                var folder = await _folderService.GetSimpleFolder(folderId.Value);

                _currentContextName.OnNext(folder.Name);
            }
            else if (favoriteId is not null)
            {
                var favorite = await _favoriteQueryService.GetFavorite(favoriteId.Value);

                _currentContextName.OnNext(favorite.Name);
            }
            else
            {
                var project = await _projectService.GetSimpleProject(projectId);

                // A project that is not found yields an empty name rather than null.
                _currentContextName.OnNext(project?.Name ?? string.Empty);
            }
        }
        catch (Exception e)
        {
            e.LogException();
        }
    }

    private async Task RefreshFilesAndFoldersOfFolder(CancellationToken token, Context context, bool executeSync, bool initialSync)
    {
        var projectId = context.ProjectId;
        var folderId = context.FolderId!.Value;

        var folder = await _folderService.GetFolder(folderId, true, token: token);

        // The folder can be gone locally, for example after a sync removed it; the list then falls
        // back to an ancestor instead of showing nothing.
        if (folder is null)
        {
            await RefreshNearestExistingAncestor(token, context, executeSync, initialSync);
            return;
        }

        // Caches the parent so a later fallback from this folder knows where to go.
        _knownParentFolderIds[folderId] = folder.ParentFolderId;

        // project is needed to get document sorting pattern, so:
        var project = await _projectService.GetSimpleProject(projectId);

        token.ThrowIfCancellationRequested();

        await SetFilesAndFolders(folder.Folders, folder.Documents, project, searchQuery: null, token, context);

        token.ThrowIfCancellationRequested();

        Func<Task> syncTask = () => _globalSyncService.SyncFolder(folderId, executeSync);

        // On an initial load the sync is awaited. Otherwise StartNew with an async lambda returns
        // a task that finishes once the lambda reaches its first await, so the refresh returns
        // without waiting for the sync.
        await (initialSync ? syncTask() : Task.Factory.StartNew(async () => await syncTask()));
    }

    /// <summary>
    /// Falls back to the last known parent of a folder that no longer exists
    /// locally, then re-runs the browse flow against it so the user lands one
    /// level up instead of seeing an empty item list.
    /// </summary>
    private async Task RefreshNearestExistingAncestor(CancellationToken token, Context context, bool executeSync, bool initialSync)
    {
        // Evict cached parent links first so a repeated fallback doesn't
        // replay the same chain.
        _knownParentFolderIds.TryRemove(context.FolderId!.Value, out var parentFolderId);
        // Publishes the id of the removed folder so listeners can react before the fallback list
        // appears.
        _currentFolderRemoved.OnNext(context.FolderId!.Value);

        // A folder context browses its containing folder (null = project
        // root); a favorite context browses back to the favorite itself
        // (falling back to the project root if that is gone as well).
        var fallbackFolderId = context.FavoriteId is not null ? null : parentFolderId;

        // Example: a folder context for F whose cached parent is P browses P. If F had no cached
        // parent, parentFolderId is null and the project root is browsed. A favorite context drops
        // the folder and goes to the favorite branch.
        var fallbackContext = CreateContext(context.ContextType, context.ProjectId, fallbackFolderId, context.FavoriteId);

        _logger.Warn($"Folder {context.FolderId} no longer exists locally, browsing folder {fallbackFolderId} favorite {context.FavoriteId} of project {context.ProjectId} instead");

        // If P is missing as well, the folder branch falls back again. Each step removes its cache
        // entry, and a missing entry yields null, so the chain ends at the project root at the
        // latest.
        if (fallbackContext.FolderId.HasValue)
        {
            await RefreshFilesAndFoldersOfFolder(token, fallbackContext, executeSync, initialSync);
        }
        else if (fallbackContext.FavoriteId.HasValue)
        {
            await RefreshFilesAndFoldersOfFavorite(token, fallbackContext, executeSync, initialSync);
        }
        else
        {
            await RefreshFilesAndFoldersOfProject(token, fallbackContext, executeSync, initialSync);
        }
    }

    private async Task RefreshFilesAndFoldersOfProject(CancellationToken token, Context context, bool executeSync, bool initialSync)
    {
        var projectId = context.ProjectId;

        var project = await _projectService.GetProject(projectId, true, token: token);

        token.ThrowIfCancellationRequested();

        // The sync status is set up before the root list is published.
        await _globalSyncService.InitStatus(projectId);

        await SetFilesAndFolders(project.Folders, project.Documents, project, searchQuery: null, token, context);

        token.ThrowIfCancellationRequested();

        // SyncProject's result is only used on an initial load. When it is true, the current
        // context is reloaded on the main thread, because the lists were read before the project
        // was stored.
        Func<Task> syncTask = async () =>
        {
            // Lists read before the initial sync stored the project are read again once it has,
            // in whichever context the user has gone to meanwhile.
            if (await _globalSyncService.SyncProject(projectId, executeSync) && initialSync)
                await _dispatcher.ExecuteOnMainThreadAsync(ReloadCurrentContext);
        };

        await (initialSync ? syncTask() : Task.Factory.StartNew(async () => await syncTask()));
    }

    private async Task RefreshFilesAndFoldersOfFavorite(CancellationToken token, Context context, bool executeSync, bool initialSync)
    {
        var projectId = context.ProjectId;
        var favoriteId = context.FavoriteId!.Value;

        // A missing favorite falls back to a context with neither folder nor favorite, that is,
        // the project root.
        var favorite = await _favoriteQueryService.GetFavorite(favoriteId);

        if (favorite is null)
        {
            _logger.Warn($"Favorite {favoriteId} no longer exists locally, browsing project {projectId} root instead");

            await RefreshFilesAndFoldersOfProject(token, CreateContext(context.ContextType, projectId), executeSync, initialSync);
            return;
        }

        // project is needed to get document sorting pattern, so:
        var project = await _projectService.GetSimpleProject(projectId);

        token.ThrowIfCancellationRequested();

        await SetFilesAndFolders(favorite.Folders, favorite.Documents, project, searchQuery: null, token, context);

        token.ThrowIfCancellationRequested();

        // The favorite's offline-created flag is passed through to its sync.
        Func<Task> syncTask = () => _globalSyncService.SyncFavorite(projectId, favoriteId, executeSync, favorite.CreatedInOfflineMode);

        await (initialSync ? syncTask() : Task.Factory.StartNew(async () => await syncTask()));
    }

    /// <summary>
    /// Copies the selected versions into a new list while holding _versionLock, so the caller gets
    /// a snapshot that later changes to _versions don't alter.
    /// </summary>
    public IList<SelectableVersionItemViewModel> GetSelectedVersions()
    {
        try
        {
            _versionLock.Wait();

            return _versions.Where(x => x.Selected).ToList();
        }
        finally
        {
            _versionLock.Release();
        }
    }

    /// <summary>
    /// Same pattern as GetSelectedVersions, guarded by _tagLock.
    /// </summary>
    public IList<SelectableTagItemViewModel> GetSelectedTags()
    {
        try
        {
            _tagLock.Wait();

            return _tags.Where(x => x.Selected).ToList();
        }
        finally
        {
             _tagLock.Release();
        }
    }

    /// <summary>
    /// Unlike versions and tags, this copy is taken without a lock.
    /// </summary>
    public IList<SelectableAnnotationItemViewModel> GetSelectedAnnotations()
    {
        return _annotations.Where(a => a.Selected).ToList();
    }

    /// <summary>
    /// Stores a new CancellationDisposable and returns its token, which is cancelled once that
    /// disposable is disposed.
    /// </summary>
    private CancellationToken ResetDisposableForSettingFilesAndFolders()
    {
        var cancellationDisposable = new System.Reactive.Disposables.CancellationDisposable();

        _setFilesAndFoldersDisposable.Disposable = cancellationDisposable;

        return cancellationDisposable.Token;
    }

    private Task SetFilesAndFolders(IEnumerable<Folder> folders, IEnumerable<Document> documents, Project project, string? searchQuery, CancellationToken token, Context context)
    {
        // Wraps plain documents as search results so the normal browse path and the search path
        // share one sorting and publishing routine.
        return SetFilesAndFolders(folders, documents.Select(d => new DocumentSearchResult(d)), project, searchQuery, token, context);
    }

    // ReSharper disable once ParameterTypeCanBeEnumerable.Local
    private async Task SetFilesAndFolders(IEnumerable<Folder> folders, IEnumerable<DocumentSearchResult> documents, Project project, string? searchQuery, CancellationToken token, Context context)
    {
        var documentVMs = await CreateDocumentItemViewModels(project.Id, documents, token);
        var folderVMs = await CreateFolderItemViewModels(folders, token);

        token.ThrowIfCancellationRequested();

        // Documents whose name matched the keyword come first (1 sorts before 0 in descending
        // order), then the project's order patterns and names apply. Example: with a search, a
        // name match "B" is placed before a non-match "A".
        var documentItems = documentVMs
            .OrderByDescending(vm => vm.KeywordMatchInName ? 1 : 0)
            .ThenByPatternsAndName(d => d.Document.Name, project.DocumentOrderPatterns);

        // Folders always come before documents and are sorted by business name.
        // ContainsKeywordResults is true only when a non-blank query is passed; the folder,
        // favorite and project refreshes all pass null.
        var list =
            folderVMs
                .OrderBy(f => f.Folder.Name.AsSortableBusinessName())
                .OfType<SelectableDownloadableItemViewModel>()
                .Concat(documentItems)
                .ToList()
                .Do(item =>
                {
                    item.ContainsKeywordResults = !string.IsNullOrWhiteSpace(searchQuery);
                });

        token.ThrowIfCancellationRequested();

        // Posted to the main thread and not awaited, so SetFilesAndFolders returns before _items
        // is replaced.
        _dispatcher.ExecuteOnMainThreadAsync(async () =>
        {
            // Only the project is compared, so results from an older refresh within the same
            // project are not discarded here.
            if (context.ProjectId != _currentContext.ProjectId)
            {
                _logger.Info("Set files and folders - Project change detected, aborting");

                return;
            }

            try
            {
                // Read before the items are replaced; the empty message is only shown while a
                // filter or keyword search is active.
                var showEmptyFoldersMessage = await HasActiveKeywordSearch() || HasActiveFilters(); // force-enabled "empty folders message" because of filter/keyword search results

                _items.ReplaceAll(list);

                // As for favorites and offline items: selection changes refresh the header, and
                // the views learn that this context's items are in place.
                _itemsSelectedChangeSubcription.Disposable = SubscribeToSelectedChanged(
                    list.Select(x => x.SelectedChanged()), _ => UpdateContextInfo().FireAndForget());
                _contextLoaded.OnNext(context);

                await UpdateContextInfoForFiles();

                // Example: an active filter with zero results in the Files context sends a message
                // with the flag true and null text; in any other context the text is the localized
                // favorites-empty string. A normal browse with no items always sends false.
                _emptyFoldersList.OnNext(new EmptyFolderMessage(showEmptyFoldersMessage && list.Count == 0, context.ContextType == ContextType.Files ? null : Localize("favorites_content_empty")));
            }
            catch (TaskCanceledException)
            {
                _logger.Info("Task canceled in SetFilesAndFolders");
            }
        }).FireAndForget();
    }

    private async Task<SyncStatusStrings> GetCurrentDocumentTextSyncStatus()
    {
        // Takes only the current value of the status stream.
        return await _sheetTextService.SyncStatus.Take(1);
    }

    private async Task<List<FolderItemViewModel>> CreateFolderItemViewModels(IEnumerable<Folder> folders, CancellationToken token)
    {
        // The project id comes from the first folder; with no folders there is no lookup and every
        // folder gets a null download item.
        var projectId = folders.FirstOrDefault()?.ProjectId;
        var downloadedItems = projectId is null ? new List<DownloadedItem>() : await _documentDownloadService.GetDownloadItems(projectId.Value, folders.Select(x => x.Id), ItemType.Folder).ConfigureAwait(false);

        // Each folder is matched to its download entry by id, or null if it has none.
        return folders.Select(f => CreateFolderItemViewModelWithOfflineInfo(f, downloadedItems.FirstOrDefault(d => d.Id == f.Id))).ToList();
    }

    private FolderItemViewModel CreateFolderItemViewModelWithOfflineInfo(Folder folder, DownloadedItem? downloadItem)
    {
        return FolderItemViewModel.Create(folder, downloadItem);
    }

    private async Task<List<DocumentItemViewModel>> CreateDocumentItemViewModels(Guid projectId, IEnumerable<DocumentSearchResult> documents, CancellationToken token)
    {
        var issues = await _issueTrackingService.LoadIssuesOfLatestRevisionsOfProjectIfExisting(projectId, z => z.ForVm(), token, ignoreClose: true); 
        var downloadItems = await _documentDownloadService.GetDownloadItems(projectId, documents.Select(x => x.Document.Id));
        var storage = await _projectService.GetStorageInfo(projectId);
        // Takes the current value of the description setting once rather than following later
        // changes.
        var displayDescription = await _accountService.GetAndObserveDisplayDescriptionInList().Take(1);

        token.ThrowIfCancellationRequested();

        // PLINQ without AsOrdered does not keep input order; this is harmless because
        // SetFilesAndFolders sorts the result afterwards.
        var list = documents.AsParallel().Select(d =>
            {
                // An issue is matched first through the document this one is a revision of, and
                // then through the document's own id.
                var issue = issues.FirstOrDefault(x => d.Document.RevisionOf == x.DocumentId) ?? issues.FirstOrDefault(x => d.Document.Id == x.DocumentId); 
                var downloadedItem = downloadItems.FirstOrDefault(x => d.Document.Id == x.Id);
                var vm = CreateDocumentItemModelWithOfflineInfo(d, downloadedItem, storage, displayDescription: displayDescription, hasIssues: issue != null);
                
                return vm;
            }).ToList();

        return list;
    }

    private DocumentItemViewModel CreateDocumentItemModelWithOfflineInfo(DocumentSearchResult document, DownloadedItem? downloadedItem, StorageInfo storageInfo, bool displayDescription, bool hasIssues)
    {
        // note: whenever we set things here that are not necessary, opening the collection view becomes a lot slower on large projects => just initialize offline values in one create statement and don't modify
        var vm = DocumentItemViewModel.Create(document, storageInfo, downloadedItem);
        // Set after creation only because these two values are not part of the Create call.
        vm.DisplayDescription = displayDescription;
        vm.HasIssues = hasIssues;

        return vm;
    }

    private void OnAnnotatedDocumentInfoUpdated(AnnotatedDocumentInfoUpdatedMessage message)
    {
        // Annotation flags are only updated while the Files context is shown.
        if (_currentContext.ContextType == ContextType.Files)
        {
            var doc = _items.OfType<DocumentItemViewModel>().FirstOrDefault(x => x.GetId() == message.DocumentId);

            if (doc != null)
            {
                doc.Document.HasMyAnnotations = message.HasMyAnnotations;
                // HasAnnotations is read back from the document after HasMyAnnotations changes, so
                // the view model follows the document's own value.
                doc.HasAnnotations = doc.Document.HasAnnotations;
            }
        }
    }

    private void OnDocumentTakeoffSnapshotUpdated(DocumentTakeoffSnapshotUpdatedMessage message)
    {
        // Unlike the annotation handler, this one updates any matching document regardless of
        // context type.
        var doc = _items.OfType<DocumentItemViewModel>().FirstOrDefault(x => x.GetId() == message.DocumentId);

        if (doc != null)
        {
            doc.HasTakeoffs = message.HasTakeoffs;
        }
    }

    private void OnDocumentWorkflowUpdated(DocumentWorkflowUpdatedMessage message)
    {
        var doc = _items.OfType<DocumentItemViewModel>().FirstOrDefault(x => x.GetId() == message.DocumentId);

        if (doc != null)
        {
            doc.HasWorkflows = message.HasWorkflows;
        }
    }

    private void OnIssuesUpdated(IssuesUpdatedMessage message)
    {
        // Only applies to the Files context of the project the message belongs to.
        if (_currentContext.ContextType == ContextType.Files && _currentContext.ProjectId == message.ProjectId)
        {
            // reset current status
            foreach (var doc in _items.OfType<DocumentItemViewModel>().Where(d => d.HasIssues))
            {
                doc.HasIssues = false;
            }

            // light up the new ones
            var issues = message.Issues;
            // Each issue's document is keyed by the document it revises, or by its own id if it
            // revises none. Example: an issue on a revision R2 of D1 yields D1, and it lights up
            // every listed revision of D1.
            var documentIds = issues.Where(x => x.IssueDetails.Document != null).Select(i => i.IssueDetails.Document!.RevisionOf ?? i.IssueDetails.Document!.Id).Distinct();
            var vms = _items.OfType<DocumentItemViewModel>().Where(d => documentIds.Contains(d.Document.RevisionOf ?? d.GetId()));

            foreach (var item in vms)
            {
                // The final flag comes from the issue tracking service and not from the message,
                // so a candidate can still end up false.
                item.HasIssues = _issueTrackingService.DocumentHasIssues(item.Document.RevisionOf ?? item.Document.Id);
            }
        }
    }

    private void OnVersionsUpdated(VersionsUpdatedMessage message, IMvxMainThreadAsyncDispatcher dispatcher)
    {
        // Uses CancellationToken.None, so the reload is not cancelled by a later browse refresh.
        OnFilterUpdated(message.ProjectId, () => LoadVersions(CancellationToken.None, _currentContext), dispatcher);
    }

    private void OnTagsUpdated(TagsUpdatedMessage message, IMvxMainThreadAsyncDispatcher dispatcher)
    {
        OnFilterUpdated(message.ProjectId, () => LoadTags(CancellationToken.None, _currentContext), dispatcher);
    }

    private void OnFilterUpdated(Guid projectId, Func<Task> loadFilterTaskProvider, IMvxMainThreadAsyncDispatcher dispatcher)
    {
        // Updates for other projects are ignored. The load runs on a background thread, and the
        // subscription to filter selection changes is renewed on the main thread afterwards.
        if (projectId == _currentContext.ProjectId)
        {
            Task.Run(async () =>
            {
                await loadFilterTaskProvider();

                await dispatcher.ExecuteOnMainThreadAsync(SubscribeToFilterSelectedChanged);
            }).FireAndForget();
        }
    }
}
