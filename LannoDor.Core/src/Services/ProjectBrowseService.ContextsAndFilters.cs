/*
 * Handles the search, context-info and filter parts of the project browse service. UpdateSearch
 * picks a refresh path from the context type. Favorites load from the query service at once and
 * again after a background sync. For file contexts, versions and tags are merged into shared
 * observable collections under semaphores, keeping the order the project service returns. The
 * selection changes of every version, tag and annotation item are merged and throttled, and they
 * drive the active filter count, the context info and a file refresh. LoadVersionsAndTags
 * subscribes only after loading, because the subscription covers only the items present at that
 * moment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using LannoDor.Settings;
using static System.Reactive.Linq.Observable;

namespace LannoDor.Core.Services
{
    public partial class ProjectBrowseService : IProjectBrowseService
    {
        public bool HasPublicAnnotations 
        { 
            // Reads the filter kind of each selected annotation; true when any of them is the
            // public-annotations filter.
            get => GetSelectedAnnotations().Select(a => a.Filter).Contains(AnnotationFilter.PublicAnnotations); 
        }
        
        public bool HasSharedAnnotations 
        {
            get => GetSelectedAnnotations().Select(a => a.Filter).Contains(AnnotationFilter.SharedAnnotations);
        }

        /// <summary>
        /// Reads _currentContext when called, so it searches whatever context is current at that
        /// moment.
        /// </summary>
        private Task UpdateSearch(CancellationToken ct, SearchLocationSettings settings = null) => UpdateSearch(ct, _currentContext, settings);
        private async Task UpdateSearch(CancellationToken ct, Context context, SearchLocationSettings settings = null)
        {
            // A cancelled search ends silently. Any other exception, including the one for an
            // unknown context type, is logged and then rethrown to the caller.
            try
            {
                switch (context.ContextType)
                {
                    case ContextType.Files:
                        await UpdateSearchForFiles(ct, context, settings);
                        break;
                    case ContextType.OfflineItems:
                        await UpdateSearchForOfflineItems(ct, context);
                        break;
                    case ContextType.Favorites:
                        // A favorites context that points at a specific favorite or folder is
                        // browsed like a files context. Only the top-level favorites list uses the
                        // favorites search.
                        if (!context.FavoriteId.HasValue && !context.FolderId.HasValue)
                        {
                            await UpdateSearchForFavorites(ct, context);
                        }
                        else 
                        {
                            await UpdateSearchForFiles(ct, context, settings);
                        }
                        break;
                    case ContextType.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ex.LogException();
                throw;
            }
        }

        private async Task SetNewContextInfo(string text, string iconName = null, bool spinning = false, SyncStatusStrings syncStatus = null)
        {
            // Status precedence: an explicit syncStatus comes first, then offline download
            // progress for the current project, then document text sync status. The last one is
            // only awaited when the first two are null.
            var currentStatus = syncStatus ?? GetOfflineSyncStatusStrings(_documentDownloadService.CurrentlyDownloadingCount) ?? await GetCurrentDocumentTextSyncStatus();
            // With no status at all, both sync texts become empty strings rather than null.
            _currentContextInfo.OnNext(new ContextInfo(text, iconName, spinning, currentStatus?.SyncText ?? "", currentStatus?.ShortSyncText ?? ""));
        }

        private SyncStatusStrings GetOfflineSyncStatusStrings(KeyValuePair<Guid, int> downloadingCount) 
        {
            var projectId = GetCurrentProjectId();
            // The pair holds a project id and that project's count of downloads. It counts only
            // when it belongs to the current project. For example, key = current project with
            // value 3 gives "(syncing…)". Value 0, or another project, gives null, so the caller
            // falls back to document sync status.
            if (projectId != null && downloadingCount.Key == projectId.Value)
            {
                return downloadingCount.Value != 0 
                    ? new SyncStatusStrings("(" + Localize("syncing_progress") + ")") 
                    : null;
            }
            return null;
        }

        /// <summary>
        /// Throttle passes only the last change after 200 ms without further changes, so a burst of
        /// selection toggles runs the action once. The action runs on the synchronization context
        /// captured when this method is called. Errors are logged.
        /// </summary>
        private IDisposable SubscribeToSelectedChanged(IEnumerable<IObservable<Unit>> changes, Action<Unit> action) 
            => changes.Merge()
                .Throttle(TimeSpan.FromMilliseconds(200))
                .ObserveOn(SynchronizationContext.Current)
                .Subscribe(action,
                    ex => ex.LogException());
        
        #region Localization
        private string Localize(string key) 
        {
            // Resolves the language binder from the IoC container on every call.
            return MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Localization.IMvxLanguageBinder>().GetText(key);
        }
        
        private string LocalizePlural(string key, int count) 
        {
            return MvvmCross.Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>().GetPluralText(key, count);
        }
        #endregion
        
        private async Task HandleFavoritesContext(CancellationToken ct, Context context)
        {
            await RefreshFavorites(ct, context);
            await UpdateContextInfo(context);
        }
        public ObservableList<FavoriteItemViewModel> GetObservableFavorites() => _favoriteItems;
        /// <summary>
        /// Zero when the favorites list has not been created.
        /// </summary>
        private int NbFavoriteItems => _favoriteItems?.Count ?? 0;
        
        /// <summary>
        /// Shows the locally stored favorites first, then syncs. StartNew with an async lambda
        /// returns when the lambda reaches its first await, so this method does not wait for the
        /// sync to finish.
        /// </summary>
        private async Task RefreshFavorites(CancellationToken ct, Context context)
        {
            var projectId = context.ProjectId;

            var favorites = await _favoriteQueryService.GetFavoritesForProject(projectId);
            ct.ThrowIfCancellationRequested();

            await SetFavorites(ct, context, favorites);
            ct.ThrowIfCancellationRequested();

            await Task.Factory.StartNew(async () =>
            {
                if (await _favoriteService.SyncAll(projectId))
                {
                    // The user may have switched projects while the sync ran. In that case the
                    // fresh favorites are dropped so they don't replace the new project's list.
                    if (_currentContext.ProjectId != projectId)
                    {
                        return;
                    }

                    ct.ThrowIfCancellationRequested();

                    favorites = await _favoriteQueryService.GetFavoritesForProject(projectId);

                    ct.ThrowIfCancellationRequested();

                    await SetFavorites(ct, context, favorites);
                }
            });
        }

        /// <summary>
        /// Sets GroupOrder without reordering the sequence. The current user's favorites form group
        /// 1. Other owners follow, grouped by owner id and name and ordered by owner name. Example:
        /// own favorites plus owners "Bea" and "Al" give own=1, Al=2, Bea=3. Without own favorites
        /// it is Al=1, Bea=2.
        /// </summary>
        private IEnumerable<FavoriteItemViewModel> SortFavoritesGroup(IEnumerable<FavoriteItemViewModel> favoritesToSort) 
        {
            var i = 1;

            var others = favoritesToSort
                .Where(fts => fts.OwnerId != _accountService.Account.Id)
                .GroupBy(fts => new {fts.OwnerId, fts.Favorite?.OwnerName})
                .OrderBy(fts => fts.Key.OwnerName)
                .ToArray();

            var currentUser = favoritesToSort.Where(fts => fts.OwnerId == _accountService.Account.Id).ToList();
            if (currentUser.Count > 0)
            {
                foreach (var f in currentUser)
                {
                    f.GroupOrder = i;
                    f.CurrentUserIsOwner = true;
                }
                i++;
            }

            foreach (var group in others)
            {
                foreach (var favorite in group.ToList())
                {
                    favorite.GroupOrder = i;
                }
                i++;
            }

            return favoritesToSort;
        }
        
        private Task<FavoriteItemViewModel[]> CreateFavoriteItemViewModels(IEnumerable<FavoriteFull> favorites)
        {
            // Builds one view model per favorite, each paired with the download item found under
            // the favorite's id.
            return favorites.SelectAsync(CreateFavoriteItemModelWithOfflineInfo);
        }

        private async Task<FavoriteItemViewModel> CreateFavoriteItemModelWithOfflineInfo(FavoriteFull favorite)
        {
            var downloadItem = await _documentDownloadService.GetDownloadItem(favorite.Id);
            return FavoriteItemViewModel.Create(favorite, downloadItem);
        }

        #region Files
        /// <summary>
        /// Versions and tags load in the background, unawaited, while the file list is refreshed
        /// with sync. The context info is updated only after that refresh completes.
        /// </summary>
        private async Task HandleFilesContext(CancellationToken ct, Context context)
        {
            #pragma warning disable 4014
            LoadVersionsAndTags(ct, context).FireAndForget();
            #pragma warning restore 4014

            // Thumbnails are downloaded eagerly only at the project root and only while connected.
            if (!context.FolderId.HasValue)
            {
                if (_connectivityService.IsConnected)
                {
                    #pragma warning disable 4014
                    _thumbnailSyncService.EagerlyDownloadThumbnails(context.ProjectId).FireAndForget();
                    #pragma warning restore 4014
                }
            }

            await RefreshFilesAndFolders(ct, context, executeSync: true);

            await UpdateContextInfo(context);
        }


        public ObservableCollection<SelectableDownloadableItemViewModel> GetObservableItems()
        {
            return _items;
        }
        public ObservableCollection<SelectableVersionItemViewModel> GetObservableVersions()
        {
            return _versions;
        }
        public ObservableCollection<SelectableTagItemViewModel> GetObservableTags()
        {
            return _tags;
        }
        public ObservableCollection<SelectableAnnotationItemViewModel> GetObservableAnnotations() 
        {
            return _annotations;
        }
        public IObservable<int> GetAndObserveActiveFiltersCount() => _activeFiltersCount;

        /// <summary>
        /// Only clears the Selected flags. The counts and the file list are recomputed by the
        /// selection subscription, if these items report the change.
        /// </summary>
        public void ClearFilters() 
        {
            foreach (var version in _versions)
            {
                version.Selected = false;
            }
            foreach (var tag in _tags)
            {
                tag.Selected = false;
            }
            foreach (var annotation in _annotations) 
            {
                annotation.Selected = false;
            }
        }

        private async Task LoadVersionsAndTags(CancellationToken ct, Context context)
        {
            // Tags are reloaded for every context because they depend on the folder. Versions are
            // loaded only while the collection is empty.
            if (!_versions.Any() && !context.FolderId.HasValue) // Do not load versions when we are navigating into a folder
            {
                await LoadVersions(ct, context);
            }
            await LoadTags(ct, context);

            SubscribeToFilterSelectedChanged();
        }

        private async Task LoadVersions(CancellationToken ct, Context context) 
        {
            await _versionLock.WaitAsync(); // prevent concurrent access to versions (for OC collection handling)
            try 
            {
                var versionsForThisContext = (await _projectService.GetVersionsOrderedByDateDescending(context.ProjectId)).ToList();
                ct.ThrowIfCancellationRequested();

                // Diffs the current list against the fresh one instead of rebuilding it. Surviving
                // view models are kept, so their selection state is preserved.
                var versionIdsForContext = new HashSet<Guid>(versionsForThisContext.Select(x => x.Id));
                var existingVersionIds = new HashSet<Guid>(_versions.Select(x => x.Id));

                var versionsToRemove = _versions.Where(existingVersion => !versionIdsForContext.Contains(existingVersion.Id)).ToList();
                ct.ThrowIfCancellationRequested();

                var versionsToAdd = versionsForThisContext
                    .Where(version => !existingVersionIds.Contains(version.Id))
                    .Select(version => new SelectableVersionItemViewModel {Id = version.Id, VersionName = version.Name, VersionDate = version.Date}).ToList();
                ct.ThrowIfCancellationRequested();

                foreach (var versionToRemove in versionsToRemove)
                {
                    // Deselected before removal so a hidden version cannot remain an active
                    // filter.
                    versionToRemove.Selected = false;
                    _versions.Remove(versionToRemove);
                }

                ct.ThrowIfCancellationRequested();
                if (versionsToAdd.Any())
                {
                    // Each new version goes in at its position in the fresh list. Because removals
                    // are done first and additions go in list order, the result matches the fresh
                    // order. Example: fresh [C,B,A], existing [B]; insert C at 0 gives [C,B], then
                    // A at 2 gives [C,B,A].
                    var indexMap = versionsForThisContext.Select((v, idx) => new { v.Id, idx }).ToDictionary(x => x.Id, x => x.idx);
                    foreach (var versionToAdd in versionsToAdd)
                    {
                        var index = indexMap[versionToAdd.Id];
                        _versions.Insert(index, versionToAdd);
                    }
                }
            }
            finally 
            {
                _versionLock.Release();
            }
        }

        private async Task LoadTags(CancellationToken ct, Context context) 
        {
            // Serializes tag loads so concurrent contexts do not interleave edits to the
            // observable collection.
            await _tagLock.WaitAsync(); // prevent concurrent access to tags (for OC collection handling)
            try 
            {
                // Tags are scoped to the context's folder, or to the whole project when FolderId
                // is null.
                var tagsForThisContext = (await _projectService.GetTagsOrderedByName(context.ProjectId, context.FolderId)).ToList();
                ct.ThrowIfCancellationRequested();

                var tagsToRemove = new List<SelectableTagItemViewModel>();
                var tagsToAdd = new List<SelectableTagItemViewModel>();

                foreach (var existingTag in _tags)
                {
                    // Tags are matched by name, so an existing item whose name is still present
                    // keeps its selection.
                    if (!tagsForThisContext.Contains(existingTag.TagName))
                    {
                        tagsToRemove.Add(existingTag);
                    }
                }
                ct.ThrowIfCancellationRequested();
                
                foreach (var tag in tagsForThisContext)
                {
                    if (!_tags.Select(x => x.TagName).Contains(tag))
                    {
                        tagsToAdd.Add(new SelectableTagItemViewModel {TagName = tag});
                    }
                }
                ct.ThrowIfCancellationRequested();

                foreach (var tagToRemove in tagsToRemove)
                {
                    // Same as for versions: deselect first so a removed tag does not stay counted
                    // as an active filter.
                    tagToRemove.Selected = false;
                    _tags.Remove(tagToRemove);
                }
                
                ct.ThrowIfCancellationRequested();
                foreach (var tagToAdd in tagsToAdd)
                {
                    // Inserted at the tag's index in the fresh name-ordered list, which relies on
                    // the same removal-then-ordered-add sequence as the versions.
                    var index = tagsForThisContext.FindIndex(x => x == tagToAdd.TagName);
                    _tags.Insert(index, tagToAdd);
                }
            }
            finally 
            {
                _tagLock.Release();
            }
        }
        /// <summary>
        /// Watches only the items present when it runs, so it is called again after each load. It
        /// replaces the earlier subscription stored in _filterSelectedChangeSubscription.
        /// </summary>
        private void SubscribeToFilterSelectedChanged()
        {
            var changes = _versions.Select(x => x.SelectedChanged())
                .Concat(_tags.Select(x => x.SelectedChanged()))
                .Concat(_annotations.Select(a => a.SelectedChanged()));
            
            _filterSelectedChangeSubscription.Disposable = SubscribeToSelectedChanged(changes, _ =>
            {
                // Total selected items across the three filter lists; for example, 1 version, 2
                // tags and no annotations give 3.
                _activeFiltersCount.OnNext(GetObservableVersions().Count(x => x.Selected) + GetObservableTags().Count(x => x.Selected) + GetObservableAnnotations().Count(b => b.Selected));
                #pragma warning disable 4014
                UpdateContextInfo().FireAndForget();
                // Uses the current context and no cancellation token. Unlike the initial files
                // load, it asks for no sync.
                RefreshFilesAndFolders(CancellationToken.None, _currentContext, executeSync: false).FireAndForget();
                #pragma warning restore 4014
            });
        }
        #endregion
    }
}
