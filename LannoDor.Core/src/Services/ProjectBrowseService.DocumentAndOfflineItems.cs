/*
 * Builds the view models for project browsing: document search results become
 * DocumentItemViewModel instances filled with download state, display settings and storage info,
 * and downloaded offline items become selectable view models grouped as favorites, folders and
 * documents. Several small helpers read the current value of an observable once through Take(1).
 * Each GetOfflineItems call replaces the subscriptions in ToggleOfflineEditingDisposable and
 * ToggleOfflineItemsDisposable, so edit and selection toggles act only on the lists from the
 * latest call.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database.Entities;
using Context = LannoDor.Core.Services.Entities.Context;
using Task = System.Threading.Tasks.Task;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService {
    /// <summary>
    /// Shared data is fetched once: storage info, download records, display description and
    /// workflow pin support. A view model is then built for each search result in parallel. The
    /// returned list follows no set order relative to the input.
    /// </summary>
    public async Task<List<DocumentItemViewModel>> GetDocumentItems(Guid projectId,
        IEnumerable<DocumentSearchResult> documents,
        CancellationToken token) {
        var storageInfo = await _projectService.GetStorageInfo(projectId).ConfigureAwait(false);
        _logger.Trace("Create documents for project '{0}'", projectId);

        // This query is lazy, and documents is enumerated again by Parallel.ForEach, so the input
        // must be safe to enumerate more than once.
        var items = documents.Select(x => x.Document.Id);
        var downloadedItems =
            await _documentDownloadService.GetDownloadItems(projectId, items, ItemType.Document)
                .ConfigureAwait(false);
        // Cancellation is checked only here. The awaits and the parallel build that follow ignore
        // the token.
        token.ThrowIfCancellationRequested();
        // Awaiting Take(1) yields the first emitted value. If the observable completes without
        // emitting, the await throws.
        var displayDescription = await _accountService.GetAndObserveDisplayDescriptionInList().Take(1);
        var isWorkflowPinsEnabled = await _deviceInfo.SupportsWorkflowPins(_featureService);

        // Parallel.ForEach adds from several threads, so a thread-safe bag is used instead of a
        // List.
        var concurrentVms = new ConcurrentBag<DocumentItemViewModel>();
        Parallel.ForEach(documents, (searchResult, state) => {
            var id = searchResult.Document.Id;
            // DownloadInformation comes from a linear search of downloadedItems, so 100 documents
            // against 50 records take up to 5,000 comparisons. It stays null for documents with no
            // download record.
            var vm = new DocumentItemViewModel(id, projectId, storageInfo, _accountService, _userService,
                _projectService, _projectFolderService,
                _projectDocumentService, _documentDownloadService, _markupService, _pinService, _navigationService,
                _localizationService, _dispatcher, _sheetTextService, _userPathHelper, _viewSync) {
                DownloadInformation = downloadedItems.FirstOrDefault(y => y.Id == id), DisplayName = searchResult.Name,
                DisplayDescription = displayDescription, IsWorkflowPinsEnabled = isWorkflowPinsEnabled,
                TitleFragment = searchResult.TitleFragment, ProjectFolderName = searchResult.ProjectFolderName,
                Dimensions = searchResult.Dimensions,
                Size = searchResult.Size, ProductType = searchResult.Type,
                StorageInfo = storageInfo
            };
            concurrentVms.Add(vm);
        });
        return concurrentVms.ToList();
    }

    public async Task<SyncStatusStrings> ObserveOfflineSyncStatus() {
        var status = await _sheetTextService.SyncStatus.Take(1);
        return status;
    }

    /// <summary>
    /// The current number of downloads in progress is read once and mapped to display strings.
    /// </summary>
    public async Task<SyncStatusStrings> ObserveOfflineDocumentDownloadSyncStatus() {
        var currentlyDownloadingCount =
            await _documentDownloadService.ObserveCurrentlyDownloadingCount().Take(1);
        return GetOfflineSyncStatusStrings(currentlyDownloadingCount);
    }

    /// <summary>
    /// The current search query is read once to decide whether a keyword search is active.
    /// </summary>
    public async Task<bool> CurrentSearchIsKeywordSearch() {
        var searchQuery = await _searchQuery.Take(1);
        return HasActiveKeywordSearch(searchQuery);
    }

    public async Task GetOfflineItems(IMvxViewModel owningVm, ObservableCollection<SelectableOfflineItemViewModel> items,
        Action<Guid, OfflineItemViewModel> onFolderClick,
        Action<string, bool> onFilterChanged, Context context, CancellationToken ct) {
        try {
            // Items are sorted descending by lowercased name. Null names sort last. The later
            // Where filters and Task.WhenAll keep this order within each group.
            var downloadedItems = (await _documentDownloadService.GetAllDownloadedItems(context))
                .OrderByDescending(x => x.DisplayName?.ToLower()).ToList();

            // Each item is built on the thread pool. ct only stops tasks that have not started
            // yet. A cancelled task makes Task.WhenAll throw TaskCanceledException.
            var favoriteTasks = downloadedItems
                .Where(x => x.ItemType == (int)ItemType.Favorite)
                .Select(x => Task.Run(() => GetOfflineItem(x, onFolderClick, onFilterChanged, owningVm), ct))
                .ToArray();
            var folderTasks = downloadedItems
                .Where(x => x.ItemType == (int)ItemType.Folder)
                .Select(x => Task.Run(() => GetOfflineItem(x, onFolderClick, onFilterChanged, owningVm), ct))
                .ToArray();
            var documentTasks = downloadedItems
                .Where(x => x.ItemType == (int)ItemType.Document)
                .Select(x => Task.Run(() => GetOfflineItem(x, onFolderClick, onFilterChanged, owningVm), ct))
                .ToArray();

            // All three task sets are already running, so these awaits wait on concurrent work
            // rather than running it in sequence.
            var favorites = await Task.WhenAll(favoriteTasks);
            var folders = await Task.WhenAll(folderTasks);
            var documents = await Task.WhenAll(documentTasks);


            // The old subscriptions are disposed first so that lists from earlier calls stop
            // reacting to toggle events.
            ToggleOfflineEditingDisposable?.Dispose();
            ToggleOfflineItemsDisposable?.Dispose();

            // Items that share an Id collapse to the first one in sorted order, so a repeated
            // download record yields one view model.
            var distinctFavorites = favorites.GroupBy(x => x?.Item.Id)
                .Select(x => x.First())
                .ToList();
            var distinctFolders = folders.GroupBy(x => x?.Item.Id)
                .Select(x => x.First())
                .ToList();
            var distinctDocuments = documents.GroupBy(x => x?.Item.Id)
                .Select(x => x.First())
                .ToList();

            // Turning edit mode on or off sets IsEditing on every item. The collection is then
            // rebuilt as favorites, then folders, then documents, and Union also drops items that
            // are equal.
            ToggleOfflineEditingDisposable = ToggleOfflineEditEvent?.Subscribe(m => {
                distinctFavorites.ForEach(x => x.IsEditing = m.Contents);
                distinctFolders.ForEach(x => x.IsEditing = m.Contents);
                distinctDocuments.ForEach(x => x.IsEditing = m.Contents);
                items.Replace(distinctFavorites.Union<SelectableOfflineItemViewModel>(distinctFolders)
                    .Union(distinctDocuments));
            });

            ToggleOfflineItemsDisposable = ToggleOfflineItemEvent?.Subscribe(m => {
                switch (m.Contents) {
                    // A two-value message selects or deselects the matching item in whichever
                    // group holds that Id.
                    case (Guid guid, bool isSelected): {
                        var favorite = distinctFavorites.Find(x => x.Item.Id == guid);
                        var folder = distinctFolders.Find(x => x.Item.Id == guid);
                        var document = distinctDocuments.Find(x => x.Item.Id == guid);
                        if (favorite != null)
                            favorite.IsSelected = isSelected;
                        if (folder != null)
                            folder.IsSelected = isSelected;
                        if (document != null)
                            document.IsSelected = isSelected;
                        break;
                    }
                    // A three-value message also applies allAreToggled as edit mode for all items.
                    // It rebuilds the collection only when allAreToggled is true.
                    case (Guid guid, bool isSelected, bool allAreToggled): {
                        var favorite = distinctFavorites.Find(x => x.Item.Id == guid);
                        var folder = distinctFolders.Find(x => x.Item.Id == guid);
                        var document = distinctDocuments.Find(x => x.Item.Id == guid);
                        if (favorite != null)
                            favorite.IsSelected = isSelected;
                        if (folder != null)
                            folder.IsSelected = isSelected;
                        if (document != null)
                            document.IsSelected = isSelected;

                        distinctFavorites.ForEach(x => x.IsEditing = allAreToggled);
                        distinctFolders.ForEach(x => x.IsEditing = allAreToggled);
                        distinctDocuments.ForEach(x => x.IsEditing = allAreToggled);
                        if (allAreToggled)
                            items.Replace(distinctFavorites.Union<SelectableOfflineItemViewModel>(distinctFolders)
                                .Union(distinctDocuments));

                        break;
                    }
                }
            });

            // The first fill happens only into an empty collection and adds only documents.
            // Favorites and folders appear once an edit toggle rebuilds the collection.
            if (items is { Count: 0 })
                items.AddRange(distinctDocuments!);
        }
        catch (TaskCanceledException tce) {
            // Only cancellation is caught, and it is logged and tracked. If it happens during the
            // awaits, items and the earlier subscriptions are left unchanged.
            _logger.Exception("Something went wrong while trying to retrieve offline downloaded items", tce);
            _analytics.TrackHandledException(tce, nameof(GetOfflineItems));
        }
    }
}
