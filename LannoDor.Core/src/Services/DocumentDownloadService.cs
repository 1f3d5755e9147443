/*
 * Keeps a per-account table of DownloadedItem rows for documents, folders and favorites marked for
 * offline use. It queues the matching files with a platform download service and rolls each status
 * and progress value up to parent folders, root items and favorites. Adding goes through
 * AddItemsToOffline or AddItemsToOfflineForAddingToFavorite: project sync is suspended, rows are
 * created or refreshed through the InnerAddToOffline overloads, and downloads are queued. Removal
 * gathers child rows recursively and either deletes rows and files or only detaches a root or
 * favorite reference. Two Rx subjects publish per-item progress and a per-project count of queued
 * top-level items, and ResumeProjectSyncIfCompleted resumes sync once nothing queued is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using LannoDor.Logging;
using Constants = LannoDor.Settings.Constants;

namespace LannoDor.Core.Services
{
    /// <summary>
    /// Nothing about downloads is cached in memory apart from the two subjects and
    /// OfflineFolderPath. Every status is read from and written to the DownloadedItem repository of
    /// the account passed in, or of the current account when none is given.
    /// </summary>
    public class DocumentDownloadService : IDocumentDownloadService
    {
        private readonly IDatabaseService _db;
        private readonly IAccountService _accountService;
        private readonly IProjectService _projectService;
        private readonly IFolderService _folderService;
        private readonly IDocumentService _documentService;
        private readonly ILannoDorFileDownloadCache _cacheService;
        private readonly FavoriteQueryService _favoriteQueryService;

        private readonly ISmartlinkService _smartlinkService;
        private readonly IPlatformDownloadService _platformDownloadService;
        private readonly IAnnotationService _annotationService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly ILogger _logger;

        /// <summary>
        /// A plain Subject keeps no history, so a late subscriber misses earlier changes. Every row
        /// change passed to NotifyProgressChangedIfNeeded is emitted here, whether or not it has
        /// been saved yet.
        /// </summary>
        private readonly ISubject<DownloadedItem> _downloadProgressSubject = new Subject<DownloadedItem>();
        /// <summary>
        /// Starts with default (Guid.Empty, 0) and keeps the last (projectId, count) pair so
        /// CurrentlyDownloadingCount can be read synchronously. One value is shared by all
        /// projects, so a new subscriber sees only the most recently reported project.
        /// </summary>
        private readonly BehaviorSubject<KeyValuePair<Guid, int>> _currentlyDownloadingCountSubject = new(default);
        private readonly ISheetTextService _textService;
        private readonly IStorageLocationService _storageLocation;
        private readonly ILoadingOverlay _loadingOverlay;

        /// <summary>
        /// Resolved from the MvvmCross IoC container when the instance is constructed rather than
        /// injected; Localize is its only user here.
        /// </summary>
        public IMvxLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
        /// <summary>
        /// Root folder for every offline file; each account gets a subfolder of it. It starts on
        /// external storage and changes only if MovePersistentDownloadsToExternalStorage finds too
        /// little space there.
        /// </summary>
        public string OfflineFolderPath { get; private set; }

        /// <summary>
        /// Lazy, so the sync service is resolved from the container only at the first suspend or
        /// resume call, not while this service is being built.
        /// </summary>
        private readonly Lazy<IGlobalSyncService> _globalSyncServices =
            new(() => Mvx.IoCProvider.Resolve<IGlobalSyncService>());

        public DocumentDownloadService(
            IDatabaseService db,
            IAccountService accountService,
            IProjectService projectService,
            IFolderService folderService,
            ILannoDorFileDownloadCache cacheService,
            IDocumentService documentService,
            FavoriteQueryService favoriteQueryService,
            ISmartlinkService smartlinkService,
            IPlatformDownloadService platformDownloadService,
            IAnnotationService annotationService,
            IDeviceInfo deviceInfo,
            ISheetTextService textService,
            IStorageLocationService storageLocation,
            ILoadingOverlay loadingOverlay,
            ILoggerFactory loggerFactory)
        {
            _db = db;
            _accountService = accountService;
            _projectService = projectService;
            _folderService = folderService;
            _cacheService = cacheService;
            _documentService = documentService;
            _favoriteQueryService = favoriteQueryService;
            _smartlinkService = smartlinkService;
            _platformDownloadService = platformDownloadService;
            _annotationService = annotationService;
            _deviceInfo = deviceInfo;
            _textService = textService;
            _storageLocation = storageLocation;
            _loadingOverlay = loadingOverlay;
            _logger = loggerFactory.GetLogger<DocumentDownloadService>();
            // Must point at external storage before MovePersistentDownloadsToExternalStorage runs,
            // because that method derives the persistent folder by swapping the external root for
            // the persistent one.
            OfflineFolderPath = Path.Combine(_storageLocation.GetExternalDataPath(), "offline");
        }

        public string Localize(string key)
        {
            return TextSource.GetText(key);
        }

        /// <summary>
        /// Files are moved first so FindAndFlagMissingDownloads checks the folder they finally live
        /// in. With ||, ShouldRestartDownload is not called when missing files were already found.
        /// RestartDownload then requeues Queued rows and the Error rows just flagged.
        /// </summary>
        public async Task ValidateDownloadsAvailabilityOnDisk(Account account)
        {
            await MovePersistentDownloadsToExternalStorage(account);
            var needsUpdate = await FindAndFlagMissingDownloads(account) ||
                              await _platformDownloadService.ShouldRestartDownload();
            if (needsUpdate)
            {
                await RestartDownload();
            }
        }

        /// <summary>
        /// Check offline folder path and moves it to a more reliable location if possible.
        /// </summary>
        private async Task MovePersistentDownloadsToExternalStorage(Account account)
        {
            // Both roots are read here because the per-account path is built from
            // OfflineFolderPath, and the persistent counterpart is made by textual replacement of
            // the external root.
            var persistentPath = _storageLocation.GetPersistentDataPath();
            var externalPath = _storageLocation.GetExternalDataPath();
            var offlineExternalPath = GetOfflineDocumentFolder(account, true);
            // Example: external root "/ext", persistent root "/data", account folder
            // "/ext/offline/42" gives "/data/offline/42".
            var offlinePersistentPath = offlineExternalPath.Replace(externalPath, persistentPath);
            // Created so the GetFiles call below cannot fail on a device that never had a
            // persistent folder.
            Directory.CreateDirectory(offlinePersistentPath);
            // When both roots resolve to the same folder, ignoring case, there is nothing to move.
            if (!offlineExternalPath.Equals(offlinePersistentPath, StringComparison.OrdinalIgnoreCase))
            {
                // Only files directly in the account folder are listed; subfolders are neither
                // counted nor moved.
                var persistentFiles = Directory.GetFiles(offlinePersistentPath);
                if (persistentFiles.Any())
                {
                    // The overlay shows only the status bar and is disposed when the using scope
                    // ends, after the move has finished or thrown.
                    using var progressToken = _loadingOverlay.Show(showStatusBar: true, showOverlay: false,
                        text: Localize("moving_offline_data_to_externe_storage"));
                    // Sizing and moving the files run on the thread pool instead of the caller's
                    // thread.
                    await Task.Run(() =>
                    {
                        // A file that disappears between the listing and this check counts as 0
                        // bytes. For example, files of 10, 20 and a missing one sum to 30.
                        var persistentPathSize = persistentFiles.Aggregate(0UL,
                            (size, filePath) =>
                            {
                                var fileInfo = new FileInfo(filePath);
                                var fileSize = fileInfo.Exists ? fileInfo.Length : 0;
                                return size + (ulong)fileSize;
                            });
                        var externalAvailableSpace = _storageLocation.GetAvailableSpace(externalPath);
                        // The move happens only when the total is strictly below the free space on
                        // external storage.
                        if (persistentPathSize < externalAvailableSpace)
                        {
                            Directory.CreateDirectory(offlineExternalPath);
                            foreach (var file in persistentFiles)
                            {
                                // The target keeps the same relative path with the persistent root
                                // replaced by the external one, so the file name (and the document
                                // id in it) is unchanged.
                                var fileName = file.Replace(persistentPath, externalPath);
                                Directory.Move(file, fileName);
                            }
                        }
                        else
                        {
                            // Nothing is moved. Later path lookups by this instance use the
                            // persistent "offline" folder, where the files already are.
                            OfflineFolderPath = Path.Combine(persistentPath, "offline");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Check if downloaded files are actually available on disk otherwise flag there status as Error.
        /// </summary>
        /// <returns>Return a bool if any other DownloadedItem has been flagged as missing or not</returns>
        private async Task<bool> FindAndFlagMissingDownloads(Account account)
        {
            // Only Document rows already marked Downloaded are checked. Queued, Processing and
            // Error rows, folders and favorites are left alone.
            var downloads = await GetDownloadItems(itemType: ItemType.Document, status: DownloadStatus.Downloaded);
            var itemsPath = await GetDocumentsFilePath(account, downloads);
            // A row counts as missing when no file name in the account folder starts with its id,
            // or that path no longer exists.
            var unavailableItems = itemsPath
                .Where(i => i.Value == null || !File.Exists(i.Value))
                .Select(kvp => kvp.Key)
                .ToArray();
            if (unavailableItems.Any())
            {
                var repo = await GetDownloadedItemRepository(account);

                // Rows are flagged Error in memory and saved in one UpdateAll. Returning true
                // makes the caller run RestartDownload, which turns Error rows back into Queued.
                unavailableItems.Do(i => i.Status = DownloadStatus.Error);
                await repo.UpdateAll(unavailableItems);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each account has its own user database, and the repository is resolved again on every
        /// call rather than cached, so calls for different accounts never share one.
        /// </summary>
        private async Task<IRepository<DownloadedItem>> GetDownloadedItemRepository(Account account)
        {
            var userDatabase = await _db.GetUserDatabase(account);
            return await userDatabase.GetRepository<DownloadedItem>();
        }

        /// <summary>
        /// A null account means the current one; the lookup returns null when no row has this id.
        /// </summary>
        public async Task<DownloadedItem> GetDownloadItem(Guid id, Account account = null)
        {
            var downloadRepository = await GetDownloadedItemRepository(account ?? _accountService.Account);
            return await downloadRepository.Find(id);
        }

        public IObservable<DownloadedItem> ObserveProgressChanged()
        {
            return _downloadProgressSubject;
        }

        /// <summary>
        /// DistinctUntilChanged drops repeated identical (project, count) pairs, since
        /// NotifyCurrentlyDownloadingCount runs on many paths that leave the count unchanged.
        /// </summary>
        public IObservable<KeyValuePair<Guid, int>> ObserveCurrentlyDownloadingCount()
        {
            return _currentlyDownloadingCountSubject.DistinctUntilChanged();
        }

        public KeyValuePair<Guid, int> CurrentlyDownloadingCount => _currentlyDownloadingCountSubject.Value;

        /// <summary>
        /// Filters are combined with AND, and a null argument means no filter on that field, so
        /// calling with no arguments returns every row of the current account.
        /// </summary>
        private async Task<IList<DownloadedItem>> GetDownloadItems(Guid? projectId = null, ItemType? itemType = null,
            DownloadStatus? status = null)
        {
            var downloadRepository = await GetDownloadedItemRepository(_accountService.Account);
            var query = downloadRepository.AsQueryable();

            if (projectId != null)
            {
                query = query.Where(i => i.ProjectId == projectId);
            }

            if (itemType != null)
            {
                query = query.Where(i => i.Type == itemType);
            }

            if (status != null)
            {
                query = query.Where(i => i.Status == status);
            }

            return await query.ToListAsync();
        }

        /// <summary>
        /// Loads every row of the project and type, then filters in memory against the ids. Result
        /// order follows the repository, and ids without a row are simply absent.
        /// </summary>
        public async Task<IList<DownloadedItem>> GetDownloadItems(Guid projectId, IEnumerable<Guid> ids,
            ItemType itemType = ItemType.Document)
        {
            var items = await GetDownloadItems(projectId, itemType);
            var idArray = ids.ToArray();
            return items.Where(item => idArray.Any(id => item.Id == id)).ToList();
        }

        /// <summary>
        /// Root resolution: an item under a parent row inherits that row's RootId. Without a parent
        /// row, a favorite or an item added with favorite ids gets no root and belongs only through
        /// its favorites. Anything else becomes its own root. Example: a folder added with no
        /// parent row and no favorites gets RootId equal to its own Id.
        /// </summary>
        private async Task<DownloadedItem> AddToOffline(Guid id, Guid projectId, ItemType type, Guid? parentFolderId,
            IEnumerable<Guid> favoriteIds, Account account = null, bool isMoving = false)
        {
            var repository = await GetDownloadedItemRepository(account ?? _accountService.Account);
            var parentDownloadedItem = parentFolderId == null ? null : await repository.Find(parentFolderId.Value);
            var rootId = parentDownloadedItem?.RootId ??
                         (type == ItemType.Favorite || (favoriteIds?.Any() ?? false) ? null : id);
            var item = await InnerAddToOffline(repository, id, projectId, type, parentFolderId, favoriteIds, rootId,
                isMoving);
            // The queued-count subject is refreshed after the rows are written so subscribers see
            // the new top-level item.
            await NotifyCurrentlyDownloadingCount(projectId);
            return item;
        }

        /// <summary>
        /// Only documents get a computed status. Folders and favorites start as Queued here and get
        /// their real status later from UpdateStatusWithAllSubfolders, AddFavoriteContentToOffline
        /// or the roll-up.
        /// </summary>
        private async Task<DownloadStatus> GetProcessingStatus(DownloadedItem item)
        {
            switch (item.Type)
            {
                case ItemType.Document:
                    var document = await _documentService.GetDocument(item.Id);
                    return await GetProcessingStatus(document);
            }

            return DownloadStatus.Queued;
        }

        /// <summary>
        /// Reads the project's text-search flag on every call; GetOrCreateOfflineDocumentItems
        /// reads it once per batch and calls the synchronous overload instead.
        /// </summary>
        private async Task<DownloadStatus> GetProcessingStatus(Document document)
        {
            var isTextEnabledForProject = await _textService.IsTextSearchEnableForProject(document.ProjectId);
            return GetProcessingStatus(document, isTextEnabledForProject);
        }

        /// <summary>
        /// Processing means the document is not yet ready to be fetched and must not be queued;
        /// Queued means StartDownloadTaskForDocument may queue it.
        /// </summary>
        private DownloadStatus GetProcessingStatus(Document document, bool textSearchEnabledForProject)
        {
            if (!IsDocumentProcessed(document, textSearchEnabledForProject))
            {
                return DownloadStatus.Processing;
            }

            return DownloadStatus.Queued;
        }

        private async Task<DownloadedItem> InnerAddToOffline(IRepository<DownloadedItem> repository, Guid id,
            Guid projectId, ItemType type, Guid? parentFolderId, IEnumerable<Guid> favoriteIds, Guid? rootId,
            bool isMoving = false)
        {
            // Single-id wrapper: at most one row comes back, and FirstOrDefault returns it.
            return (await InnerAddToOffline(repository, new[] { id }, projectId, type, parentFolderId, favoriteIds,
                rootId, isMoving).ConfigureAwait(false)).FirstOrDefault();
        }

        private async Task<IEnumerable<DownloadedItem>> InnerAddToOffline(IRepository<DownloadedItem> repository,
            IEnumerable<DocumentWithTilesState> documents, Guid projectId, bool isMoving = false)
        {
            // Documents are grouped by RootId so each group can be created under one root value;
            // documents added through favorites share the null-root group.
            var groupedByRoot = documents.GroupBy(d => d.RootId);
            var result = new List<DownloadedItem>();
            foreach (var rootGroup in groupedByRoot)
            {
                var rootDownloadItems = await InnerAddToOffline(repository, rootGroup, projectId, ItemType.Document,
                    null, rootGroup.Key, isMoving);
                // The group is created with no favorite ids, then each document's own Favorites
                // list is applied here. The UpdateAll after the loop saves those ids, which the
                // inner InsertOrUpdateAll ran too early to include.
                UpdateFavoriteIds(rootDownloadItems, rootGroup);
                result.AddRange(rootDownloadItems);
            }

            await repository.UpdateAll(result);
            return result;
        }

        private async Task<IEnumerable<DownloadedItem>> InnerAddToOffline(IRepository<DownloadedItem> repository,
            IEnumerable<Guid> ids, Guid projectId, ItemType type,
            Guid? parentFolderId, IEnumerable<Guid> favoriteIds, Guid? rootId, bool isMoving = false)
        {
            // Every id gets the same parent folder through the constant lambda, unlike the folder
            // and document overloads, which look up each item's own parent.
            var allItems = await GetOrCreateOfflineItems(repository, ids, projectId, type, _ => parentFolderId, rootId).ConfigureAwait(false);
            return await InnerAddToOffline(repository, allItems, projectId, type, favoriteIds, isMoving);
        }

        private async Task<IEnumerable<DownloadedItem>> InnerAddToOffline(IRepository<DownloadedItem> repository,
            IEnumerable<DocumentWithTilesState> documents, Guid projectId, ItemType type,
            IEnumerable<Guid> favoriteIds, Guid? rootId, bool isMoving = false)
        {
            // Status and parent come from the in-memory documents, so no document is fetched again
            // per row.
            var allItems = await GetOrCreateOfflineDocumentItems(repository, documents, projectId, rootId).ConfigureAwait(false);
            return await InnerAddToOffline(repository, allItems, projectId, type, favoriteIds, isMoving);
        }

        private async Task<IEnumerable<DownloadedItem>> InnerAddToOffline(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> items, Guid projectId, ItemType type, IEnumerable<Guid> favoriteIds, bool isMoving = false)
        {
            // Favorite ids are merged before the roll-up because GetDistinctFavoritesItems reads
            // them from these in-memory rows.
            UpdateFavoriteIds(items, favoriteIds);

            switch (type)
            {
                case ItemType.Document:
                    {
                        // The roll-up counts children by querying the repository, so it relies on
                        // the rows already written by GetOrCreateOfflineItems. InsertOrUpdateAll
                        // then saves the rows again with their favorite ids.
                        await UpdateParentAndRootProgressAndStatus(repository, items);
                        await repository.InsertOrUpdateAll(items);
                        break;
                    }
                default:
                    {
                        // Each folder expands into its subfolders and each favorite into its
                        // documents and folders; rows of any other type are only saved.
                        foreach (var item in items)
                        {
                            switch (type)
                            {
                                case ItemType.Folder:
                                    await UpdateStatusWithAllSubfolders(repository, item, isMoving);
                                    break;
                                case ItemType.Favorite:
                                    await AddFavoriteContentToOffline(repository, item, projectId);
                                    break;
                            }
                        }


                        await repository.InsertOrUpdateAll(items);
                        break;
                    }
            }

            return items;
        }

        private async Task UpdateStatusWithAllSubfolders(IRepository<DownloadedItem> repository,
            DownloadedItem folderItem, bool isMoving)
        {
            // Subfolder rows are created or updated under the same root as this folder. When the
            // returned list includes the folder itself, its computed status is copied onto
            // folderItem below.
            var subfolders = await _documentService.GetAllSubfoldersOfFolder(folderItem.ProjectId, folderItem.Id, true);
            // Folder ids must be unique, since ToDictionary throws on a duplicate key.
            var subfoldersHash = subfolders.ToDictionary(i => i.Id);
            // A root folder passes itself as the root. A folder reached only through a favorite
            // has no RootId, so null is passed and UpdateRootReferenceIfNeeded leaves existing
            // roots alone.
            var folderRootId = folderItem.IsRoot ? folderItem.Id : folderItem.RootId;
            var subFolderItems =
                await GetOrCreateOfflineFolderItems(repository, subfoldersHash, folderItem.ProjectId, folderRootId);
            foreach (var subFolderItem in subFolderItems)
            {
                // When moving, DocumentCount is not consulted and every row keeps the Queued
                // status set by GetOrCreateOfflineItems. Otherwise a folder with 0 documents is
                // Downloaded at once, and one with 4 is Queued until the roll-up finishes it.
                if (!isMoving)
                {
                    var matchingFolder = subfoldersHash[subFolderItem.Id];
                    subFolderItem.Status = matchingFolder.DocumentCount == 0
                        ? DownloadStatus.Downloaded
                        : DownloadStatus.Queued;
                }

                if (subFolderItem.Id == folderItem.Id)
                {
                    folderItem.Status = subFolderItem.Status;
                }
            }

            // Saved separately from the caller's list; the caller's own InsertOrUpdateAll later
            // writes folderItem with the status copied above.
            await repository.InsertOrUpdateAll(subFolderItems);
        }

        /// <summary>
        /// A favorite's status depends only on its direct document count: 0 makes it Downloaded at
        /// once, any other count Queued. Its documents, then its folders, are added in batches
        /// grouped by parent folder, so each batch has one parentFolderId, no root, and this
        /// favorite's id attached.
        /// </summary>
        private async Task AddFavoriteContentToOffline(IRepository<DownloadedItem> repository,
            DownloadedItem item, Guid projectId)
        {
            var favoriteId = item.Id;
            var favorite = await _favoriteQueryService.GetFavorite(favoriteId);
            var documentCount = favorite.Documents.Count;
            item.Status = documentCount == 0 ? DownloadStatus.Downloaded : DownloadStatus.Queued;
            if (favorite.Documents.Any())
            {
                var groupedByFolder = favorite.Documents.GroupBy(d => d.ParentFolderId);
                foreach (var folderGroup in groupedByFolder)
                {
                    var documentIds = folderGroup.Select(d => d.Id);
                    // Passing a null root keeps these rows outside any root tree, so deleting a
                    // root folder later does not remove them while the favorite still references
                    // them.
                    await InnerAddToOffline(repository, documentIds, projectId, ItemType.Document,
                        folderGroup.Key, new[] { favorite.Id }, null, false);
                }
            }

            if (favorite.Folders.Any())
            {
                var groupedByFolder = favorite.Folders.GroupBy(f => f.ParentFolderId);
                foreach (var folderGroup in groupedByFolder)
                {
                    var folderIds = folderGroup.Select(f => f.Id);
                    // Folder rows recurse through UpdateStatusWithAllSubfolders with a null root,
                    // so their subfolders also belong only to the favorite.
                    await InnerAddToOffline(repository, folderIds, projectId, ItemType.Folder,
                        folderGroup.Key, new[] { favorite.Id }, null, false);
                }
            }
        }

        private Task<IList<DownloadedItem>> GetOrCreateOfflineFolderItems(
            IRepository<DownloadedItem> repository,
            Dictionary<Guid, Folder> foldersHash, Guid projectId, Guid? rootId)
        {
            // The ids are the map's own keys, so the parent lookup in the lambda always finds a
            // folder.
            return GetOrCreateOfflineItems(repository, foldersHash.Keys, projectId, ItemType.Folder,
                item =>
                {
                    var folder = foldersHash[item.Id];
                    return folder.ParentFolderId;
                }, rootId);
        }

        private async Task<IList<DownloadedItem>> GetOrCreateOfflineDocumentItems(
            IRepository<DownloadedItem> repository,
            IEnumerable<DocumentWithTilesState> documents, Guid projectId, Guid? rootId)
        {
            // Keyed by document id; a document repeated in one call would make ToDictionary throw.
            var documentsHash = documents.ToDictionary(d => d.Document.Id);
            // Read once for the whole batch instead of once per document, as the Document overload
            // of GetProcessingStatus would do.
            var isTextEnabledForProject = await _textService.IsTextSearchEnableForProject(projectId);
            return await GetOrCreateOfflineItems(repository, documentsHash.Keys, projectId, ItemType.Document,
                item =>
                {
                    var doc = documentsHash[item.Id];
                    return doc.Document.ParentFolderId;
                }, rootId,
                item =>
                {
                    var doc = documentsHash[item.Id];
                    return Task.FromResult(GetProcessingStatus(doc.Document, isTextEnabledForProject));
                });
        }

        private async Task<IList<DownloadedItem>> GetOrCreateOfflineItems(IRepository<DownloadedItem> repository,
            IEnumerable<Guid> itemIds, Guid projectId, ItemType type, Func<DownloadedItem, Guid?> getFolderParent,
            Guid? rootId, Func<DownloadedItem, Task<DownloadStatus>> getStatus = null)
        {
            // Existing rows are fetched with the id list and a predicate builder. Except then
            // yields only ids with no row, and also removes repeated ids.
            var existingItems = await repository.List(itemIds, ids => i => ids.Contains(i.Id));
            var idsToCreate = itemIds.Except(existingItems.Select(i => i.Id));
            var newItems = CreateDownloadedItemsForIds(idsToCreate, projectId, type, rootId);
            existingItems.AddRange(newItems);
            // New rows are inserted before UpdateStatusesAndParents because its UpdateAll and the
            // child-root query in UpdateChildrenRootReferences both need them stored.
            await repository.InsertAll(newItems);
            // Existing rows go through the same update, so a row that was Downloaded before gets a
            // freshly computed status, for example Queued or Processing for a document.
            await UpdateStatusesAndParents(repository, existingItems, getFolderParent, rootId, getStatus);
            return existingItems;
        }

        private async Task UpdateStatusesAndParents(IRepository<DownloadedItem> repository, List<DownloadedItem> existingItems, Func<DownloadedItem, Guid?> getFolderParent, Guid? rootId, Func<DownloadedItem, Task<DownloadStatus>> getStatus = null)
        {
            // Without a custom status function, each row's status comes from GetProcessingStatus,
            // which fetches the document for every document row.
            getStatus ??= GetProcessingStatus;
            foreach (var item in existingItems)
            {
                item.Status = await getStatus(item);
                item.ParentFolderId = getFolderParent(item);
                // Runs per row and can issue one child query per row; all rows are saved together
                // afterwards.
                await UpdateRootReferenceIfNeeded(repository, item, rootId);
            }

            await repository.UpdateAll(existingItems);
        }

        private List<DownloadedItem> CreateDownloadedItemsForIds(IEnumerable<Guid> idsToCreate,
            Guid projectId, ItemType type, Guid? rootId)
        {
            // New rows leave Status unset; UpdateStatusesAndParents fills it right after
            // insertion.
            return idsToCreate.Select(id => new DownloadedItem()
                {
                    Type = type,
                    Id = id,
                    ProjectId = projectId,
                    RootId = rootId
                })
                .ToList();
        }

        private void UpdateFavoriteIds(IEnumerable<DownloadedItem> items, IEnumerable<DocumentWithTilesState> documents)
        {
            foreach (var document in documents)
            {
                // Matching is by document id, so rows for other documents are untouched. A
                // document listed twice receives both favorite lists.
                var documentItems = items.Where(i => i.Id == document.Document.Id);
                UpdateFavoriteIds(documentItems, document.Favorites);
            }
        }

        private void UpdateFavoriteIds(IEnumerable<DownloadedItem> items, IEnumerable<Guid> favoriteIds)
        {
            // Materialised once because the input may be a lazy sequence and is walked again for
            // every row.
            var favoriteIdsArray = favoriteIds.Safe().ToArray();
            foreach (var item in items)
            {
                // Favorite rows never receive favorite ids themselves, so a favorite cannot end up
                // as a member of another favorite.
                if (item.Type == ItemType.Favorite)
                {
                    continue;
                }

                foreach (var favoriteId in favoriteIdsArray)
                {
                    item.AddFavoriteId(favoriteId);
                }
            }
        }

        private async Task UpdateRootReferenceIfNeeded(IRepository<DownloadedItem> repository, DownloadedItem item,
            Guid? rootId)
        {
            // With no root given, the row keeps whatever RootId it had. Example: folder F was a
            // root with descendants rooted at F; adding F under root P sets F.RootId to P and
            // re-points every row rooted at F to P.
            if (rootId.HasValue)
            {
                item.RootId = rootId;
                await UpdateChildrenRootReferences(repository, item);
            }
        }

        private async Task UpdateChildrenRootReferences(IRepository<DownloadedItem> repository, DownloadedItem item)
        {
            // Finds rows that named this item as their root; the item's RootId has just been set,
            // so those rows move to the new root.
            var query = repository.AsQueryable().Where(i => i.RootId == item.Id);
            var itemsCount = await query.CountAsync();
            // Counting first avoids loading and rewriting rows when none point at this item.
            if (itemsCount > 0)
            {
                var items = (await query.ToListAsync()).Do(i => i.RootId = item.RootId);
                await repository.UpdateAll(items);
            }
        }

        private async Task UpdateParentStatusAndProgressToDownloaded(Guid id, Account account)
        {
            var downloadRepository = await GetDownloadedItemRepository(account);
            var item = await downloadRepository.Find(id);
            // A row deleted meanwhile, for example by removing the item from offline during the
            // download, is ignored.
            if (item == null)
            {
                return;
            }

            item.Status = DownloadStatus.Downloaded;
            // Progress ranges from 0 to 1, matching the Math.Min(..., 1) cap used in the root
            // roll-up.
            item.Progress = 1;
            await downloadRepository.Update(item);
            NotifyProgressChangedIfNeeded(item);
            await UpdateParentAndRootProgressAndStatus(downloadRepository, item);
        }

        private void NotifyProgressChangedIfNeeded(DownloadedItem item)
        {
            // Every changed row is emitted. For a root row with a signed-in account, the queued
            // count is also recomputed in the background without awaiting.
            _downloadProgressSubject.OnNext(item);
            if (item.IsRoot && _accountService.Account != null)
            {
                NotifyCurrentlyDownloadingCount(item.ProjectId).FireAndForget();
            }
        }

        public async Task NotifyCurrentlyDownloadingCount(Guid projectId)
        {
            var offlineCountForProject = await GetCurrentlyDownloadingCount(projectId);
            // A negative count means no account is signed in, and nothing is emitted.
            if (offlineCountForProject < 0)
            {
                return;
            }

            _currentlyDownloadingCountSubject.OnNext(new KeyValuePair<Guid, int>(projectId, offlineCountForProject));
        }

        private async Task<int> GetCurrentlyDownloadingCount(Guid projectId)
        {
            if (_accountService.Account == null)
            {
                return -1;
            }

            var downloadRepository = await GetDownloadedItemRepository(_accountService.Account);
            // Counts the project's queued top-level entries: favorites and self-rooted items
            // (RootId equal to Id) with retries left. Example: a self-rooted queued folder with
            // RetryNum 0 counts; a queued document rooted at that folder does not.
            return await downloadRepository.AsQueryable().Where(x =>
                (x.ProjectId == projectId) && (x.Type == ItemType.Favorite || (x.RootId == x.Id)) &&
                (x.Status == DownloadStatus.Queued) &&
                (x.RetryNum < Constants.Offline.MaxRetryCount)).CountAsync();
        }

        public async Task<DownloadedItem> GetFirstOfflineParent(Folder folder, Account account)
        {
            var repository = await GetDownloadedItemRepository(account);

            // The given folder is checked first, then each ancestor. The walk ends at the first
            // folder with a row, at a top folder with no row (returning null), or when
            // GetSimpleFolder returns null.
            var currentFolder = folder;
            while (true)
            {
                if (currentFolder == null)
                {
                    return null;
                }

                var item = await repository.Find(currentFolder.Id);
                if (item == null && currentFolder.ParentFolderId.HasValue)
                {
                    currentFolder = await _folderService.GetSimpleFolder(currentFolder.ParentFolderId.Value, account);
                    continue;
                }

                return item;
            }
        }

        private string GetOfflineDocumentFolder(Account account, bool ensureExists = false)
        {
            // Files of different accounts stay apart because each account has its own subfolder
            // named after its UserServerId.
            var offlineDocumentsFolder = Path.Combine(OfflineFolderPath, account.UserServerId.ToString() ?? "");
            if (ensureExists)
            {
                // Without ensureExists the folder may not exist; GetDocumentFilePath lists it
                // directly, so DeleteDownloadedDocument checks that it exists first.
                Directory.CreateDirectory(offlineDocumentsFolder);
            }

            return offlineDocumentsFolder;
        }

        private Task UpdateParentAndRootProgressAndStatus(IRepository<DownloadedItem> repository, DownloadedItem item)
        {
            return UpdateParentAndRootProgressAndStatus(repository, new[] { item });
        }

        private async Task<IList<DownloadedItem>> GetDistinctParentFolders(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> itemsList)
        {
            // Each distinct parent id is looked up once, and parents with no row are simply absent
            // from the result.
            var parentFolderIds = itemsList.Where(i => i.ParentFolderId.HasValue)
                .Select(i => i.ParentFolderId.Value)
                .Distinct()
                .ToList();
            return await repository.List(parentFolderIds, ids => i => ids.Contains(i.Id));
        }

        private async Task<IList<DownloadedItem>> GetDistinctRootItems(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> itemsList)
        {
            // A self-rooted item yields its own row here, so the root roll-up also covers items
            // that are roots themselves.
            var rootIds = itemsList.Where(i => i.RootId.HasValue)
                .Select(i => i.RootId.Value)
                .Distinct()
                .ToList();
            return await repository.List(rootIds, ids => i => ids.Contains(i.Id));
        }

        private async Task<IList<DownloadedItem>> GetDistinctFavoritesItems(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> itemsList)
        {
            // Every favorite row referenced by any of the items, loaded once each.
            var favoritesIds = itemsList.SelectMany(i => i.Favorites).Distinct().ToList();
            return await repository.List(favoritesIds, ids => i => ids.Contains(i.Id));
        }

        private async Task UpdateParentAndRootProgressAndStatus(IRepository<DownloadedItem> repository,
            IEnumerable<DownloadedItem> items)
        {
            var itemsList = items.ToList();
            // All three lists are loaded from the items as given before any update runs.
            var parentFolders = await GetDistinctParentFolders(repository, itemsList);
            var rootItems = await GetDistinctRootItems(repository, itemsList);
            var favoriteItems = await GetDistinctFavoritesItems(repository, itemsList);

            // Parent folders are updated first and climb the tree on their own; root and favorite
            // rows are then recomputed from their documents.
            await UpdateParentProgressAndStatus(repository, parentFolders);
            await UpdateRootProgressAndStatus(repository, rootItems);
            await UpdateRootProgressAndStatus(repository, favoriteItems);
        }

        private async Task UpdateParentProgressAndStatus(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> items)
        {
            // An empty level ends the upward recursion below.
            if (items.None())
            {
                return;
            }

            foreach (var item in items)
            {
                // Null entries and root rows are skipped here; roots get their status from
                // UpdateRootProgressAndStatus instead.
                if (item?.IsRoot ?? true)
                {
                    continue;
                }

                var itemId = item.Id;
                // Any direct child row not yet Downloaded, of any type, keeps the folder Queued.
                // Example: three children, two Downloaded and one Error, gives a count of 1, so
                // the folder stays Queued with its progress unchanged.
                var childCount = await repository.AsQueryable().Where(i => i.ParentFolderId == itemId &&
                                                                           i.Status != DownloadStatus.Downloaded)
                    .CountAsync();
                if (childCount > 0)
                {
                    item.Status = DownloadStatus.Queued;
                }
                else
                {
                    item.Progress = 1;
                    item.Status = DownloadStatus.Downloaded;
                }

                NotifyProgressChangedIfNeeded(item);
            }

            await repository.UpdateAll(items);

            // Recurses one level up using the parents of this level, until a level has no parent
            // rows.
            var parentFolders = await GetDistinctParentFolders(repository, items);
            await UpdateParentProgressAndStatus(repository, parentFolders);
        }

        private async Task<List<DownloadedItem>> GetDocumentsOfRoot(IRepository<DownloadedItem> repository,
            DownloadedItem rootItem)
        {
            var documents = new List<DownloadedItem>();
            // Folder roots collect every document rooted at them. Favorites collect the project's
            // documents whose favorite list holds the favorite's id: a non-null FavoriteIds is
            // filtered in the query, the id itself in memory. Any other type yields an empty list.
            if (rootItem.Type == ItemType.Folder)
            {
                documents = await repository.List(i => i.RootId == rootItem.Id && i.Type == ItemType.Document);
            }
            else if (rootItem.Type == ItemType.Favorite)
            {
                var allDocuments = await repository.List(i =>
                    i.ProjectId == rootItem.ProjectId && i.Type == ItemType.Document && i.FavoriteIds != null);
                documents = allDocuments.Where(i => i.Favorites.Contains(rootItem.Id)).ToList();
            }

            return documents;
        }

        private async Task UpdateRootProgressAndStatus(IRepository<DownloadedItem> repository,
            IList<DownloadedItem> items)
        {
            foreach (var item in items)
            {
                // Only root rows that are not documents are recomputed; null rows, non-root rows
                // and root documents are passed over.
                if (item == null || !item.IsRoot || item.Type == ItemType.Document && item.IsRoot)
                {
                    continue;
                }

                _logger.Trace(
                    $"Offline item {item.Id} has following progress. Thumbnail and Tiles: {item.Progress} ");
                var documents = await GetDocumentsOfRoot(repository, item);
                // No documents, or all of them Downloaded, finishes the root and also marks its
                // remaining subfolders Downloaded.
                if (documents.None() || documents.All(i => i.Status == DownloadStatus.Downloaded))
                {
                    item.Status = DownloadStatus.Downloaded;
                    item.Progress = 1;
                    await ForceChildFoldersProgress(repository, item.Id);
                }
                else
                {
                    // The rest depends on the pending documents only. All Error gives Error, all
                    // Processing gives Processing, and any Queued gives Queued with the average
                    // progress of every document. Example: progress 1, 1, 0.5 and 0 averages
                    // 0.625. A mix of Error and Processing with no Queued leaves status and
                    // progress as they were.
                    var waitingTobeDownloadedDocuments =
                        documents.Where(d => d.Status != DownloadStatus.Downloaded).ToList();
                    if (waitingTobeDownloadedDocuments.All(i => i.Status == DownloadStatus.Error))
                    {
                        item.Status = DownloadStatus.Error;
                    }
                    else if (waitingTobeDownloadedDocuments.All(i => i.Status == DownloadStatus.Processing))
                    {
                        item.Status = DownloadStatus.Processing;
                    }
                    else if (waitingTobeDownloadedDocuments.Any(i => i.Status == DownloadStatus.Queued))
                    {
                        item.Status = DownloadStatus.Queued;
                        item.Progress = Math.Min(documents.Average(i => i.Progress), 1);
                    }
                }

                NotifyProgressChangedIfNeeded(item);
            }

            // All rows of the list are saved together, including those skipped above.
            await repository.UpdateAll(items);
        }

        private async Task ForceChildFoldersProgress(IRepository<DownloadedItem> repository, Guid rootId)
        {
            // Selects non-Downloaded folders under this root, excluding the root row itself.
            var folders = await repository.List(i =>
                i.Id != rootId && i.RootId == rootId && i.Type == ItemType.Folder &&
                i.Status != DownloadStatus.Downloaded);
            if (folders.None())
            {
                return;
            }

            folders.Do(folder =>
            {
                folder.Progress = 1;
                folder.Status = DownloadStatus.Downloaded;
            });
            await repository.UpdateAll(folders);
            // Notifications go out after the save, so subscribers that re-read a row see the
            // stored state.
            folders.Do(folder => NotifyProgressChangedIfNeeded(folder));
        }

        /// <summary>
        /// After marking the row Error, the roll-up lets its parent, root and favorites show Error
        /// when nothing else is pending.
        /// </summary>
        private async Task ProcessDownloadItemError(IRepository<DownloadedItem> repo, DownloadedItem item)
        {
            item.Status = DownloadStatus.Error;
            await repo.Update(item);
            NotifyProgressChangedIfNeeded(item);
            await UpdateParentAndRootProgressAndStatus(repo, item);
        }

        public async Task HandleFileDownloaded(Account account, Guid documentId, string filePath)
        {
            var downloadedItem = await GetDownloadItem(documentId, account);
            var document = await _documentService.GetDocument(documentId, account);
            // A missing row or document means the item was removed from offline during the
            // download; the file is deleted and nothing is rolled up.
            if (downloadedItem == null || document == null)
            {
                _logger.Warn("Document {0} was deleted from offline. Deleting file.", documentId);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                return;
            }

            // The download cache entry for the document's storage location is cleared, when a
            // location URI can be built, before the row is marked Downloaded.
            var storageUri = await _projectService.GetStorageUri(document.ProjectId);
            var documentUri = document.GetDocumentLocationUri(storageUri);
            if (documentUri != null)
            {
                _logger.Trace($"Clear document {documentId} cache");
                await _cacheService.ClearDocumentCache(documentUri);
            }

            await UpdateParentStatusAndProgressToDownloaded(documentId, account);

            _logger.Debug("Download completed for document {0}", documentId);
            // Sync resumes only if this is the current account and no queued rows with retries
            // left remain in the project.
            await ResumeProjectSyncIfCompleted(account, document.ProjectId);
        }

        private async Task DeleteDownloadedRevisions(Account account, DownloadedItem[] previousDownloadedItems)
        {
            // Errors are logged and swallowed so a failing cleanup of old revisions does not abort
            // the add or update that triggered it.
            try
            {
                var downloadedItemRepo = await GetDownloadedItemRepository(account);
                await DeleteDownloadedDocuments(account, downloadedItemRepo, previousDownloadedItems);
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

        /// <summary>
        /// Applies to the current account, with sync suspended by default; force deletes every
        /// collected row instead of only detaching shared ones.
        /// </summary>
        public Task<DocumentDownloadResult> DeleteDownloadedItemIfNeeded(Guid id, bool force = false) =>
            DeleteDownloadedItemsIfNeeded(_accountService.Account, new[] { id }, force);

        public async Task<DocumentDownloadResult> DeleteDownloadedItemsIfNeeded(Account account,
            IEnumerable<Guid> itemIds, bool forceDelete = false, bool suspendSync = true)
        {
            var repository = await GetDownloadedItemRepository(account);
            // Ids without a row are ignored, and an input with none found returns success at once.
            var downloadItems = await repository.List(itemIds,
                ids => i => ids.Contains(i.Id));
            if (downloadItems.None())
            {
                return new DocumentDownloadResult { IsSuccessful = true };
            }

            // Sync is suspended and resumed per project. The finally block resumes even when
            // deletion throws, and the exception then propagates instead of being reported in the
            // result.
            foreach (var groupedItems in downloadItems.GroupBy(item => item.ProjectId))
            {
                var projectId = groupedItems.Key;
                try
                {
                    if (suspendSync)
                    {
                        await _globalSyncServices.Value.SuspendProjectSync(projectId);
                    }

                    await InnerDeleteDownloadedItemsIfNeeded(account, repository, groupedItems, forceDelete);
                }
                finally
                {
                    if (suspendSync)
                    {
                        await ResumeProjectSyncIfCompleted(account, projectId);
                    }
                }
            }

            return new DocumentDownloadResult { IsSuccessful = true };
        }

        private async Task InnerDeleteDownloadedItemsIfNeeded(Account account,
            IRepository<DownloadedItem> repository,
            IEnumerable<DownloadedItem> downloadedItems, bool forceDelete)
        {
            foreach (var downloadItem in downloadedItems)
            {
                // Documents and folders go through the generic path with no favorite id. Any other
                // type throws in the middle of the loop, leaving earlier items already removed.
                switch (downloadItem.Type)
                {
                    case ItemType.Document:
                    case ItemType.Folder:
                        await DeleteDownloadedItemsIfNeeded(account, repository,
                            new List<DownloadedItem> { downloadItem }, null, forceDelete);
                        break;
                    case ItemType.Favorite:
                        await DeleteDownloadedFavorite(repository, downloadItem, account);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private async Task DeleteDownloadedFavorite(IRepository<DownloadedItem> downloadedItemRepo, DownloadedItem item,
            Account account)
        {
            // When the favorite still exists, its documents and folders lose this favorite id;
            // those left with no root and no other favorite are deleted. The favorite row itself
            // is removed either way.
            var favorite = await _favoriteQueryService.GetFavorite(item.Id);
            if (favorite != null)
            {
                var documentIds = favorite.Documents.Select(d => d.Id);
                var folderIds = favorite.Folders.Select(f => f.Id);
                await DeleteDownloadedFavoriteItemsIfNeeded(account, downloadedItemRepo,
                    documentIds.Union(folderIds), favorite.Id);
            }

            await downloadedItemRepo.Delete(item).Safe();
            // The count goes to the favorite's project, or to the row's project when the favorite
            // no longer exists.
            await NotifyCurrentlyDownloadingCount(favorite?.ProjectId ?? item.ProjectId);
        }

        public async Task DeleteDownloadedFavoriteItemsIfNeeded(Account account, Guid projectId,
            IEnumerable<Guid> itemIds, Guid favoriteId)
        {
            try
            {
                // Public entry that wraps the removal in a suspend and a resume-if-complete for
                // the project, and the resume also runs on failure.
                await _globalSyncServices.Value.SuspendProjectSync(projectId);
                var repository = await GetDownloadedItemRepository(account);
                await DeleteDownloadedFavoriteItemsIfNeeded(account, repository, itemIds, favoriteId);
            }
            finally
            {
                await ResumeProjectSyncIfCompleted(account, projectId);
            }
        }

        private async Task DeleteDownloadedFavoriteItemsIfNeeded(Account account,
            IRepository<DownloadedItem> downloadedItemRepo, IEnumerable<Guid> itemIds, Guid favoriteId)
        {
            // Ids with no row are skipped; only rows that exist can lose the favorite id.
            var downloadedItems = await downloadedItemRepo.List(itemIds,
                ids => i => ids.Contains(i.Id));
            await DeleteDownloadedItemsIfNeeded(account, downloadedItemRepo, downloadedItems, favoriteId, false);
        }

        private async Task DeleteDownloadedItemsIfNeeded(Account account,
            IRepository<DownloadedItem> downloadedItemRepo, IEnumerable<DownloadedItem> items, Guid? favoriteId,
            bool forceDelete)
        {
            // Copied into a list because it is extended with descendants, while the original
            // sequence is still used for the notifications at the end.
            var downloadedItems = items.ToList();
            if (downloadedItems.None())
            {
                return;
            }

            // Every descendant found through ParentFolderId is included, so removing a folder also
            // covers everything beneath it.
            downloadedItems.AddRange(await GetDownloadedItemsChildrenRecursive(downloadedItemRepo,
                downloadedItems));
            IEnumerable<DownloadedItem> itemsToDelete = null;
            if (forceDelete)
            {
                itemsToDelete = downloadedItems;
            }
            else
            {
                var itemsToUpdate = new List<DownloadedItem>();
                if (favoriteId.HasValue)
                {
                    // Removes the favorite from every collected row. Rows that still have a root
                    // or another favorite are kept and saved; all others are deleted.
                    itemsToUpdate.AddRange(
                        downloadedItems.Do(d => d.RemoveFavoriteId(favoriteId.Value))
                            .Where(d => d.RootId.HasValue || d.Favorites.Any()).ToArray());
                }
                else
                {
                    // Without a favorite, rows rooted at a root being removed that still belong to
                    // some favorite lose their root and are kept. Example: root R with document A
                    // in favorite F and document B in none: A keeps only F, while R and B are
                    // deleted. If no collected row is a root, every row is deleted.
                    var rootItemIds = downloadedItems.Where(d => d.IsRoot).Select(d => d.Id).ToArray();
                    if (rootItemIds.Length != 0)
                    {
                        itemsToUpdate.AddRange(downloadedItems.ToArray().Where(d =>
                            d.RootId.HasValue && rootItemIds.Contains(d.RootId.Value) &&
                            d.Favorites.Any()).ToArray()
                            .Do(d => d.RootId = null));
                    }
                }

                await downloadedItemRepo.UpdateAll(itemsToUpdate);
                // Except compares instances, which works because the kept rows are the same
                // objects as in downloadedItems.
                itemsToDelete = downloadedItems.ToArray().Except(itemsToUpdate).ToArray();
            }

            // Only documents and folders are deleted here; document deletion also cancels pending
            // downloads and removes the files.
            await DeleteDownloadedDocuments(account, downloadedItemRepo,
                itemsToDelete.Where(i => i.Type == ItemType.Document).ToArray());
            await DeleteDownloadedFolders(downloadedItemRepo,
                itemsToDelete.Where(i => i.Type == ItemType.Folder).ToArray());
            // Only the rows originally passed in are notified, not the descendants added above.
            items.Do(item => NotifyProgressChangedIfNeeded(item));
        }

        private async Task DeleteDownloadedFolders(IRepository<DownloadedItem> downloadedItemRepo,
            DownloadedItem[] folderItems)
        {
            // Non-root folders are deleted before root folders; each group runs concurrently, with
            // every deletion wrapped in Safe().
            var deleteTasks = folderItems.Where(i => !i.IsRoot).Select(folderItem =>
                DeleteDownloadedFolder(downloadedItemRepo, folderItem).Safe()).ToArray();
            await Task.WhenAll(deleteTasks);

            deleteTasks = folderItems.Where(i => i.IsRoot).Select(folderItem =>
                DeleteDownloadedFolder(downloadedItemRepo, folderItem).Safe()).ToArray();
            await Task.WhenAll(deleteTasks);
        }

        private async Task DeleteDownloadedFolder(IRepository<DownloadedItem> downloadedItemRepo, DownloadedItem item)
        {
            await downloadedItemRepo.Delete(item).Safe();
            _logger.Trace($"Deleted folder: {item.Id}");
        }

        private async Task DeleteDownloadedDocuments(Account account, IRepository<DownloadedItem> downloadedItemRepo,
            DownloadedItem[] documentItems)
        {
            // Pending platform downloads for these ids are cancelled before their files and rows
            // are removed.
            await _platformDownloadService.CancelDownload(documentItems.Select(i => i.Id));

            var deleteTasks = documentItems.Select(documentItem =>
                DeleteDownloadedDocument(account, downloadedItemRepo, documentItem).Safe());
            await Task.WhenAll(deleteTasks);
        }

        private string GetDocumentFilePath(Account account, Guid documentId)
        {
            var folder = GetOfflineDocumentFolder(account);
            // ReSharper disable once PossibleNullReferenceException
            var files = Directory.GetFiles(folder);
            // Returns the first file whose full path contains the id text, ignoring case, or null
            // when none does.
            return files.FirstOrDefault(path => path.IndexOf(documentId.ToString(), StringComparison.OrdinalIgnoreCase) > -1);
        }

        private Task<Dictionary<DownloadedItem, string>> GetDocumentsFilePath(Account account,
            IEnumerable<DownloadedItem> items)
        {
            // The listing runs on the thread pool, and the TaskCompletionSource hands the
            // dictionary back to the awaiting caller.
            var tcs = new TaskCompletionSource<Dictionary<DownloadedItem, string>>();
            Task.Run(() =>
            {
                var folder = GetOfflineDocumentFolder(account);
                var separatedFolder = $"{folder}{Path.DirectorySeparatorChar}";
                var files = Directory.GetFiles(separatedFolder);
                // The folder prefix is stripped so each name can be tested with StartsWith against
                // a row id; for example a file named "<id>.pdf" matches its row.
                var fileNames = files.Select(p => p.Replace(separatedFolder, string.Empty)).ToList();
                var itemsPath = items.ToDictionary(i => i, i =>
                {
                    var path = fileNames.Find(path => path.StartsWith(i.Id.ToString(), StringComparison.OrdinalIgnoreCase));
                    // Rows with no matching file map to null, which FindAndFlagMissingDownloads
                    // treats as missing.
                    return path == null ? null : separatedFolder + path;
                });
                tcs.TrySetResult(itemsPath);
            });
            return tcs.Task;
        }

        private async Task DeleteDownloadedDocument(Account account, IRepository<DownloadedItem> downloadedItemRepo,
            DownloadedItem item)
        {
            var offlineDocumentFolder = GetOfflineDocumentFolder(account);
            // With no account folder there is no file to look for, and only the row is deleted.
            if (Directory.Exists(offlineDocumentFolder))
            {
                try
                {
                    var filePath = GetDocumentFilePath(account, item.Id);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    // A failure to delete the file is logged, and the row below is still deleted.
                    e.LogException("Exception occuring while deleting folder " + offlineDocumentFolder);
                }
            }

            await downloadedItemRepo.Delete(item);
            _logger.Trace($"Deleted document: {item.Id}");
        }

        private async Task<DownloadedItem[]> GetDownloadedItemsChildrenRecursive(
            IRepository<DownloadedItem> downloadedItemRepo, List<DownloadedItem> parentItems)
        {
            // Only folders can have children. Ids are cast to Guid? to match the nullable
            // ParentFolderId used in the Contains predicate.
            var folderIds = parentItems.Where(i => i.Type == ItemType.Folder).Select(i => (Guid?)i.Id);
            if (folderIds.None())
            {
                return Array.Empty<DownloadedItem>();
            }

            // Loads one level at a time: all rows whose parent is a folder of this level, then
            // recurses into that level. The result is flat and does not include the starting rows.
            var items = await downloadedItemRepo.List(folderIds,
                ids => i => ids.Contains(i.ParentFolderId));
            if (items.Count() > 0)
            {
                items.AddRange(await GetDownloadedItemsChildrenRecursive(downloadedItemRepo, items));
            }

            return items.ToArray();
        }

        public string GetFilePathFromArchive(Guid documentId, string fileName)
        {
            var offlineDocumentsDirectory = GetOfflineDocumentFolder(_accountService.Account);
            var archiveName = documentId.GetTilesAndThumbnailsArchiveName(_deviceInfo.GetTileScale());
            // Points at an entry inside the tile and thumbnail archive for the current account and
            // device tile scale; the entry name follows as an "?entry=" suffix, not as a real path
            // segment.
            return $"{offlineDocumentsDirectory}/{archiveName}?entry={fileName}";
        }

        public string GetFilePath(Document document)
        {
            var offlineDocumentsDirectory = GetOfflineDocumentFolder(_accountService.Account);
            // Matches the "{id}{extension}" name that GetOfflineFilePathFromUrl gives to files
            // downloaded as "original.*".
            return $"{offlineDocumentsDirectory}/{document.Id}{document.FileExtension}";
        }
        
        private async Task<bool> IsDocumentProcessed(Document document)
        {
            var isTextEnabledForProject = await _textService.IsTextSearchEnableForProject(document.ProjectId);
            return IsDocumentProcessed(document, isTextEnabledForProject);
        }
        
        private bool IsDocumentProcessed(Document document, bool isTextEnabledForProject)
        {
            // Documents the viewer cannot show count as processed at once, since their original
            // file is downloaded instead of tiles.
            if (!document.IsViewerSupported())
            {
                return true;
            }

            // Text extraction is required only when text search is enabled for the project.
            // Example: with text search off, thumbnails and tiles sizes above 0 and hyperlinks
            // parsed, the document is processed even with TextExtracted false.
            var hasProcessedTextForProject = !isTextEnabledForProject || document.TextExtracted;
            return document.ThumbnailsSize > 0 && document.TilesSize > 0 &&
                   hasProcessedTextForProject && document.HyperlinksParsed;
        }
        
        public async Task<bool> IsDocumentProcessed(Guid id)
        {
            var document = await _documentService.GetDocument(id);
            if (document != null)
            {
                return await IsDocumentProcessed(document);
            }

            // An unknown document counts as not processed.
            return false;
        }

        public async Task<MakeAvailableOfflineValidation> GetOfflineDocumentsWithValidation(
            IEnumerable<SelectableDownloadableItemViewModel> items,
            Guid projectId,
            IEnumerable<Guid> favorites = null,
            Guid? rootId = null)
        {
            var documents = await GetDocumentsToSync(items, projectId, favorites, rootId);
            // An empty expansion returns an empty list without the NoDocuments error that
            // ValidateDocuments would set.
            if (documents.None())
            {
                return new MakeAvailableOfflineValidation
                {
                    DocumentsWithTilesState = Array.Empty<DocumentWithTilesState>()
                };
            }

            return await ValidateDocuments(documents);
        }

        private async Task<MakeAvailableOfflineValidation> ValidateDocuments(
            DocumentWithOfflineRoot[] offlineDocuments)
        {
            var validationResult = new MakeAvailableOfflineValidation();
            if (offlineDocuments.None())
            {
                validationResult.Error = OfflineValidationError.NoDocuments;
                return validationResult;
            }

            // Distinct documents are used for the project id, the tile cache query and the row
            // lookup; the project id is taken from the first one.
            var documents = offlineDocuments.Select(d => d.Document)
                .Distinct(new DocumentComparer())
                .ToArray();
            var projectId = documents.First().ProjectId;
            var tilesCached = await _cacheService.GetIsTilesCached(documents, _deviceInfo.GetTileScale());
            var downloadItems = await GetDownloadItems(projectId, documents.Select(doc => doc.Id),
                ItemType.Document);
            // An inner join on the full, non-distinct list. A document reached under two roots
            // yields two entries, and a document missing from the cache answer yields none.
            // IsDownloaded only means a row already exists, whatever its status.
            validationResult.DocumentsWithTilesState = offlineDocuments
                .Join(tilesCached,
                    doc => doc.Document.Id,
                    tiles => tiles.Key,
                    (doc, kvp) => new DocumentWithTilesState
                    {
                        Document = doc.Document,
                        IsTileCached = kvp.Value && doc.Document.PageCount == 1, // Only cache 1 page documents
                        IsDownloaded = downloadItems.Any(dlItem => dlItem.Id == doc.Document.Id),
                        RootId = doc.RootId,
                        Favorites = doc.Favorites
                    }).ToArray();
            // A new download is needed when some document is neither tile-cached nor already has a
            // row.
            validationResult.HasNewDownload =
                validationResult.DocumentsWithTilesState.Any(doc => !doc.IsTileCached && !doc.IsDownloaded);

            if (!validationResult.HasNewDownload)
            {
                return validationResult;
            }

            // Only documents needing a new download are summed, in KB. Free space in bytes is
            // compared with KB × 1024; for example three 500 KB documents need 1,536,000 bytes.
            validationResult.DownloadSizeInKb = (ulong)validationResult.DocumentsWithTilesState
                .Where(doc => !doc.IsTileCached && !doc.IsDownloaded)
                .Sum(doc => doc.Document.GetSizeInKb());
            validationResult.AvailableSpaceInBytes = _storageLocation.GetAvailableSpace(OfflineFolderPath);
            if (validationResult.AvailableSpaceInBytes < (validationResult.DownloadSizeInKb * 1024))
            {
                validationResult.Error = OfflineValidationError.NotEnoughDiskSpace;
                return validationResult;
            }

            return validationResult;
        }

        private async Task InnerAddItemToOffline(Guid projectId, SelectableDownloadableItemViewModel item)
        {
            var parentFolderIdOfDownloadableItem = item.GetParentFolderId();
            // The selected item's own row is added without favorite ids, and the view model is
            // then flagged as offline.
            await AddToOffline(item.GetId(), projectId, item.ItemType, parentFolderIdOfDownloadableItem, default);
            item.IsOffline = true;
        }

        private async Task<DocumentWithOfflineRoot[]> GetDocumentsToSync(IEnumerable<SelectableDownloadableItemViewModel> items, Guid projectId,
            IEnumerable<Guid> favoriteIds = null, Guid? rootId = null)
        {
            // Each selected item is expanded concurrently, and the results are flattened into one
            // array.
            var documentTasks = items.Select(item => GetDocumentsToSync(item, projectId, favoriteIds, rootId));
            var documents = await Task.WhenAll(documentTasks);
            return documents.SelectMany(doc => doc).ToArray();
        }

        private async Task<DocumentWithOfflineRoot[]> GetDocumentsToSync(SelectableDownloadableItemViewModel item, Guid projectId,
            IEnumerable<Guid> favoriteIds = null, Guid? rootId = null)
        {
            switch (item.ItemType)
            {
                case ItemType.Document:
                {
                    var documentVM = item as DocumentItemViewModel;
                    return new[]
                    {
                        new DocumentWithOfflineRoot
                        {
                            Document = documentVM.Document,
                            RootId = favoriteIds?.Any() == true ? null : rootId ?? documentVM.Document.Id,
                            Favorites = favoriteIds
                        }
                    };
                }
                case ItemType.Folder:
                {
                    var folderId = item.GetId();
                    return (await _documentService.GetFolderAndSubFolderDocuments(projectId, folderId))
                        .Select(d => new DocumentWithOfflineRoot
                        {
                            Document = d,
                            RootId = favoriteIds?.Any() == true ? null : rootId ?? folderId,
                            Favorites = favoriteIds
                        })
                        .ToArray();
                }
                
                case ItemType.Favorite:
                {
                    var favoriteVM = item as FavoriteItemViewModel;
                    var favorite = favoriteVM.Favorite;
                    return (await _favoriteQueryService.GetAllDocumentsForFavorite(favorite))
                        .Select(d => new DocumentWithOfflineRoot
                        {
                            Document = d,
                            Favorites = new[] { item.GetId() }
                        })
                        .ToArray();
                }

                default:
                    return Array.Empty<DocumentWithOfflineRoot>();
            }
        }

        public async Task AddItemsToOfflineForAddingToFavorite(Guid projectId, IEnumerable<Guid> favoriteIds,
            IEnumerable<SelectableDownloadableItemViewModel> itemsToDownload, MakeAvailableOfflineValidation validationResult, bool suspendSync = true)
        {
            // Smartlink and annotation sync for the documents start without being awaited and may
            // still run while the rows are added below.
            var documentIds = validationResult.DocumentsWithTilesState.Select(d => d.Document.Id).Distinct()
                .ToArray();
            if (documentIds.Any())
            {
                _smartlinkService.Sync(documentIds).FireAndForget();
                _annotationService.SyncDown(documentIds).FireAndForget();
            }

            try
            {
                if (suspendSync)
                {
                    await _globalSyncServices.Value.SuspendProjectSync(projectId);
                }

                // Materialised once because the same favorite ids are attached to every selected
                // item.
                var favoriteIdArray = favoriteIds.ToArray();
                foreach (var itemToAddToOffline in itemsToDownload)
                {
                    await AddToOffline(itemToAddToOffline.GetId(), projectId, itemToAddToOffline.ItemType,
                        itemToAddToOffline.GetParentFolderId(), favoriteIdArray);
                }

                // Document rows are created after the selected items' rows, so the parent and root
                // rows already exist when the roll-up runs.
                await AddDocumentsToOffline(projectId, validationResult.DocumentsWithTilesState);
                var storageInfo = await _projectService.GetStorageInfo(projectId);
                await StartDownloadTasks(validationResult.DocumentsWithTilesState, storageInfo);
            }
            finally
            {
                if (suspendSync)
                {
                    await ResumeProjectSyncIfCompleted(_accountService.Account, projectId);
                }
            }
        }

        public async Task AddFolderToOffline(Folder folder, DownloadedItem parentDownloadedItem)
        {
            // True when the parent row exists and has no root, meaning it belongs only to
            // favorites; the new folder is then added under the same favorites.
            var addingToFavorites = parentDownloadedItem is { RootId: null };
            var itemsToAddToOffline = new List<SelectableDownloadableItemViewModel>
            {
                FolderItemViewModel.Create(folder)
            };
            // The parent's favorites and root are passed into the expansion, so the folder's
            // documents get that root, or no root when favorites are present.
            var validationResult = await GetOfflineDocumentsWithValidation(itemsToAddToOffline, folder.ProjectId,
                parentDownloadedItem.Favorites, parentDownloadedItem?.RootId);

            if (addingToFavorites)
            {
                await AddItemsToOfflineForAddingToFavorite(folder.ProjectId, parentDownloadedItem.Favorites,
                    itemsToAddToOffline, validationResult, false);
            }
            else
            {
                // Sync is not suspended here, so sync handling is left to the caller.
                await AddItemsToOffline(folder.ProjectId, itemsToAddToOffline, validationResult.DocumentsWithTilesState,
                    false);
            }
        }

        public async Task AddItemsToOffline(Guid projectId,
            IList<SelectableDownloadableItemViewModel> itemsToAddToOffline,
            DocumentWithTilesState[] documentsWithTilesState,
            bool suspendSync = true)
        {
            // Smartlink and annotation sync for the documents start without being awaited before
            // the rows are written.
            var documentIds = documentsWithTilesState.Safe()
                .Select(d => d.Document.Id)
                .Distinct()
                .ToArray();
            if (documentIds.Any())
            {
                _smartlinkService.Sync(documentIds).FireAndForget();
                _annotationService.SyncDown(documentIds).FireAndForget();
            }

            try
            {
                if (suspendSync)
                {
                    await _globalSyncServices.Value.SuspendProjectSync(projectId);
                }

                // Rows for the selected items are written first, then rows for each of their
                // documents, then the downloads are queued.
                foreach (var itemToAddToOffline in itemsToAddToOffline)
                {
                    await InnerAddItemToOffline(projectId, itemToAddToOffline);
                }

                await AddDocumentsToOffline(projectId, documentsWithTilesState);
                var storageInfo = await _projectService.GetStorageInfo(projectId);
                await StartDownloadTasks(documentsWithTilesState, storageInfo);
            }
            finally
            {
                if (suspendSync)
                {
                    await ResumeProjectSyncIfCompleted(_accountService.Account, projectId);
                }
            }
        }

        private async Task AddDocumentsToOffline(Guid projectId, IEnumerable<DocumentWithTilesState> documentsWithState)
        {
            if (documentsWithState.None())
            {
                return;
            }

            // Uses the current account's repository, so documents are added to the signed-in
            // user's table.
            var repository = await GetDownloadedItemRepository(_accountService.Account).ConfigureAwait(false);
            await InnerAddToOffline(repository, documentsWithState, projectId);
        }

        private async Task StartDownloadTasks(DocumentWithTilesState[] docsWithTilesState, StorageInfo storageInfo)
        {
            // Documents that already had a row at validation time, whatever its status, are not
            // fetched again but marked Downloaded and rolled up. The two sets run concurrently.
            var docsToDownload = docsWithTilesState.Where(doc => !doc.IsDownloaded).Select(doc => doc.Document);
            var docsWithNothingToDo = docsWithTilesState.Where(doc => doc.IsDownloaded).Select(doc => doc.Document);

            var account = _accountService.Account;
            var tasks = new Task[]
            {
                StartDownloadTask(docsToDownload, storageInfo),
                SetAsDownloadedAndUpdateProgressOfParent(docsWithNothingToDo, account)
            };
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        private async Task StartDownloadTask(IEnumerable<Document> documents, StorageInfo storageInfo)
        {
            // The device is kept from idling while the downloads are queued, and the guard is
            // released when queuing ends.
            using (_deviceInfo.PreventIdling())
            {
                await StartDownloadTaskForDocuments(documents, storageInfo);
            }
        }

        private async Task SetAsDownloadedAndUpdateProgressOfParent(IEnumerable<Document> documents, Account account)
        {
            foreach (var document in documents)
            {
                await UpdateParentStatusAndProgressToDownloaded(document.Id, account);
            }
        }

        public async Task UpdateParentAndRooProgressAndStatus(IRepository<DownloadedItem> repository,
            IEnumerable<DownloadedItem> documents)
        {
            foreach (var document in documents)
            {
                // Each document gets its own roll-up pass, so shared parents and roots are
                // recomputed once per document.
                await UpdateParentAndRootProgressAndStatus(repository, document);
            }
        }

        public async Task RestartDownload()
        {
            var account = _accountService.Account;
            var downloadRepository = await GetDownloadedItemRepository(account).ConfigureAwait(false);
            // Queued documents are restarted as they are. Error documents go back to Queued with
            // their retry count lowered to at most one below the limit. Example: a row at the
            // limit drops to limit − 1, so RetryDownload allows exactly one more attempt before
            // flagging Error again.
            var itemsReady = await downloadRepository.List(item => item.Type == ItemType.Document && item.Status == DownloadStatus.Queued).ConfigureAwait(false);
            var itemsInError = (await downloadRepository.List(item => item.Type == ItemType.Document && item.Status == DownloadStatus.Error).ConfigureAwait(false)).Do(item =>
            {
                item.Status = DownloadStatus.Queued;
                item.RetryNum = Math.Min(item.RetryNum, Constants.Offline.MaxRetryCount - 1);
            }).ToList();
            // The reset Error rows are saved before restarting, so the status checks during the
            // restart read Queued.
            await downloadRepository.UpdateAll(itemsInError).ConfigureAwait(false);
            await RestartDownload(itemsReady.Concat(itemsInError).ToList(), account);
        }

        public async Task RestartDownload(IList<DownloadedItem> documents, Account account)
        {
            var downloadedItemRepo = await GetDownloadedItemRepository(account).ConfigureAwait(false);

            var scale = _deviceInfo.GetTileScale();
            var hasDownload = false;
            var deletedDocuments = new List<DownloadedItem>();
            foreach (var project in documents.GroupBy(doc => doc.ProjectId))
            {
                // Storage information is fetched once per project and shared by all of that
                // project's documents.
                var storageInfo = await _projectService.GetStorageInfo(project.Key);
                foreach (var downloadedItem in project)
                {
                    var document = await _documentService.GetDocument(downloadedItem.Id);
                    // A document that no longer exists loses its file and row.
                    if (document == null)
                    {
                        await DeleteDownloadedDocument(account, downloadedItemRepo, downloadedItem);
                        deletedDocuments.Add(downloadedItem);
                    }
                    else if (downloadedItem.IsDocumentReadyToBeDownloaded)
                    {
                        hasDownload = true;
                        // This path always queues the tile and thumbnail archive URL at the device
                        // scale, whether or not the viewer supports the document.
                        var tilesAndThumbnailsZipUrl = document.GetTilesAndThumbnailsFile(storageInfo, scale);
                        await _platformDownloadService.QueueFileToDownload(tilesAndThumbnailsZipUrl, document.Id);
                    }
                }
            }

            // Runs the roll-up for every given row, including deleted ones, since their in-memory
            // parent and root ids are still set.
            await UpdateParentAndRooProgressAndStatus(downloadedItemRepo, documents);
            if (hasDownload)
            {
                // The session is started only when at least one document was queued.
                await _platformDownloadService.StartOrResumeSession();
            }
        }

        public async Task ForceRetryAllDownloads(Guid projectId)
        {
            try
            {
                var account = _accountService.Account;
                var downloadedItemRepo = await GetDownloadedItemRepository(account);
                var itemsToRetry = await downloadedItemRepo.List(p =>
                    p.ProjectId == projectId && p.Type == ItemType.Document &&
                    p.Status == DownloadStatus.Error);
                foreach (var downloadedItem in itemsToRetry)
                {
                    downloadedItem.Status = DownloadStatus.Queued;
                    // Unlike RestartDownload, the retry count goes back to 0, giving each item its
                    // full retry allowance.
                    downloadedItem.RetryNum = 0;
                    NotifyProgressChangedIfNeeded(downloadedItem);
                }

                await downloadedItemRepo.UpdateAll(itemsToRetry);
                await RestartDownload(itemsToRetry, account);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller gets no exception.
                ex.LogException();
            }
        }

        public async Task RetryDownload(Account account, string url, Guid id)
        {
            var downloadedItemRepo = await GetDownloadedItemRepository(account);
            var item = await downloadedItemRepo.Get(id);
            if (item == null)
            {
                return;
            }

            // The limit is checked before the increment. Example: RetryNum equal to limit − 1
            // passes, becomes the limit and is queued; the next failure reaches this branch and
            // marks the row Error.
            if (item.RetryNum >= Constants.Offline.MaxRetryCount)
            {
                await ProcessDownloadItemError(downloadedItemRepo, item);
                _logger.Warn("Retry limit reached for downloaded item {0}. No longer retrying...", id);
                // A failed item no longer counts as pending, so this may be the last one blocking
                // the project's sync.
                await ResumeProjectSyncIfCompleted(account, item.ProjectId);
                return;
            }

            item.RetryNum += 1;
            await downloadedItemRepo.Update(item);
            // The account is passed with the URL so the result is later applied to the right
            // user's table.
            await _platformDownloadService.QueueFileToDownload(url, id, account);
            await _platformDownloadService.StartOrResumeSession();
        }

        private async Task StartDownloadTaskForDocuments(IEnumerable<Document> documents, StorageInfo storageInfo)
        {
            // All documents are queued concurrently; the session is started once afterwards, even
            // when nothing was queued.
            var downloadTasks = documents.Select(document => StartDownloadTaskForDocument(document, storageInfo));
            await Task.WhenAll(downloadTasks);
            await _platformDownloadService.StartOrResumeSession();
        }

        public async Task StartDownloadTaskForDocument(Document document, StorageInfo storageInfo)
        {
            // Unprocessed documents are not queued; their rows stay Processing until
            // UpdateDocumentDownloadItem recomputes them as Queued.
            if (!await IsDocumentProcessed(document))
            {
                return;
            }

            var url = string.Empty;
            // Viewer documents download the tile and thumbnail archive at the device's tile scale;
            // others download the original file.
            if (document.IsViewerSupported())
            {
                var scale = _deviceInfo.GetTileScale();
                url = document.GetTilesAndThumbnailsFile(storageInfo, scale);
            }
            else
            {
                url = document.GetOriginalStorageFileUrl(storageInfo);
            }

            await _platformDownloadService.QueueFileToDownload(url, document.Id);
        }

        public string GetOfflineFilePathFromUrl(Account account, Guid documentId, string url)
        {
            // The file name is the last URL segment without its query string. Example:
            // ".../files/original.pdf?sig=x" gives "original.pdf", which becomes "<id>.pdf" so
            // that GetFilePath and the id prefix search can find it. Other names are kept as they
            // are.
            var paths = url.Replace("https://", "").Split('/');
            var fileNameOnly = (paths.Last()).Split('?')[0];
            if (fileNameOnly.StartsWith("original."))
            {
                var extension = Path.GetExtension(fileNameOnly);
                fileNameOnly = $"{documentId}{extension}";
            }

            // Creates the account folder if needed so the platform download can write straight to
            // this path.
            var offlineDocumentsDirectory = GetOfflineDocumentFolder(account, true);
            var fileName = Path.Combine(offlineDocumentsDirectory, fileNameOnly);
            return fileName;
        }

        private async Task ResumeProjectSyncIfCompleted(Account account, Guid projectId)
        {
            // Only the current account may resume project sync, so downloads finishing for another
            // account leave sync alone.
            if (!Equals(account, _accountService.Account))
            {
                return;
            }

            var repository = await GetDownloadedItemRepository(account ?? _accountService.Account);
            // Counts queued rows of any type in the project that still have retries left. Sync
            // resumes only at 0, so rows stuck in Error or Processing do not block it.
            var notDownloadedCount = await repository.AsQueryable().Where(item =>
                item.ProjectId == projectId &&
                (item.Status == DownloadStatus.Queued) &&
                item.RetryNum < Constants.Offline.MaxRetryCount).CountAsync();

            if (notDownloadedCount > 0)
            {
                return;
            }

            await _globalSyncServices.Value.ResumeProjectSync(projectId);
        }

        private async Task StartDownloadTasksForNewDocuments(Guid accountId, IEnumerable<Document> documents)
        {
            // Each project is handled in turn, and the loop stops entirely if the signed-in
            // account no longer matches the one that started it.
            foreach (var docsToDownload in documents.GroupBy(doc => doc.ProjectId))
            {
                if (accountId != _accountService.Account?.Id)
                {
                    _logger.Info("AutoUpdate from ProjectSyncService stopped because current logged in user is not the same that started the sync.");
                    break;
                }
                var storageInfo = await _projectService.GetStorageInfo(docsToDownload.Key);
                await StartDownloadTaskForDocuments(docsToDownload, storageInfo);
                var documentIdsToSync = docsToDownload.Select(x => x.Id).ToList();
                // Here smartlink and annotation sync are awaited per project, unlike the add
                // paths, which do not wait for them.
                await _smartlinkService.Sync(documentIdsToSync);
                await _annotationService.SyncDown(documentIdsToSync);
            }
        }

        public async Task AddOrRemoveOfflineFoldersIfNeeded(Account account, IEnumerable<Folder> deltaFolders)
        {
            var deepestChildrenReached = false;
            // Every folder starts at depth 0 and keeps it when its parent is not in the delta.
            var foldersDepts = deltaFolders.ToDictionary(f => f, _ => 0);
            {
                var dept = 0;
                while (!deepestChildrenReached)
                {
                    // Each pass gives the children of folders at the current depth their parent's
                    // depth + 1; the loop ends when no such child exists. Example: A, its child B
                    // and B's child C: pass 0 sets B to 1, pass 1 sets C to 2, and pass 2 finds
                    // nothing and stops.
                    deepestChildrenReached = foldersDepts
                        .Join(foldersDepts,
                            parent => (Guid?)parent.Key.Id,
                            child => child.Key.ParentFolderId,
                            (parent, child) => new
                            {
                                parent, child
                            })
                        .Where(a => a.parent.Value == dept)
                        .Select(a => a.child)
                        .ToArray()
                        .Do(f => foldersDepts[f.Key] = f.Value + 1)
                        .None();

                    dept++;
                }
            }

            // Shallowest first, so a parent folder's offline state is settled before its children
            // are handled.
            foreach (var folderBeingSynced in foldersDepts.OrderBy(x => x.Value).Select(x => x.Key))
            {
                if (!folderBeingSynced.IsActive)
                {
                    // Inactive folders are removed without force and without suspending sync, so
                    // rows still held by a root or favorite are kept.
                    await DeleteDownloadedItemsIfNeeded(account, new[] { folderBeingSynced.Id }, false, false);
                    continue;
                }

                var parentFolder = folderBeingSynced.ParentFolderId == null
                    ? null
                    : await _folderService.GetSimpleFolder(folderBeingSynced.ParentFolderId.Value);
                var firstOfflineParent = folderBeingSynced.ParentFolderId == null
                    ? null
                    : await GetFirstOfflineParent(parentFolder, account);
                var folderDownloadItem = await GetDownloadItem(folderBeingSynced.Id, account);
                // An offline ancestor exists. With no row, the folder is added beneath it. With a
                // row whose parent changed, it is re-added as a move, keeping statuses and taking
                // the ancestor's favorites.
                if (firstOfflineParent != null)
                {
                    if (folderDownloadItem == null)
                    {
                        var sas = await _projectService.GetOrUpdateSharedAccessToken(folderBeingSynced.ProjectId);
                        await AddFolderToOffline(folderBeingSynced, firstOfflineParent);
                    }
                    else
                    {
                        if (folderDownloadItem.ParentFolderId != folderBeingSynced.ParentFolderId)
                        {
                            await AddToOffline(folderBeingSynced.Id, folderBeingSynced.ProjectId, ItemType.Folder,
                                folderBeingSynced.ParentFolderId, firstOfflineParent.Favorites, account, true);
                        }
                    }
                }
                else
                {
                    // No offline ancestor: a moved root folder keeps its root and its own
                    // favorites, while a moved non-root folder is deleted with force. A folder
                    // whose parent did not change is left alone.
                    if (folderDownloadItem != null &&
                        folderDownloadItem.ParentFolderId != folderBeingSynced.ParentFolderId)
                    {
                        if (folderDownloadItem.IsRoot)
                        {
                            await AddToOffline(folderBeingSynced.Id, folderBeingSynced.ProjectId, ItemType.Folder,
                                folderBeingSynced.ParentFolderId, folderDownloadItem.Favorites, account, true);
                        }
                        else
                        {
                            await DeleteDownloadedItemsIfNeeded(account, new[] { folderBeingSynced.Id }, true, false);
                        }
                    }
                }
            }
        }

        private async Task<bool> AddOfflineDocumentIfParentFolderIsOfflined(Account account, Document document)
        {
            // Only current revisions inside a folder qualify; the document is added when that
            // folder has a row.
            if (document.IsCurrentRevision && document.ParentFolderId.HasValue)
            {
                var downloadedItemOfParentFolder = await GetDownloadItem(document.ParentFolderId.Value, account);
                if (downloadedItemOfParentFolder == null)
                {
                    return false;
                }

                _logger.Info(
                    $"Document {document.Name} with revision {document.RevisionName} is being queued to download because of it's parent.");
                // The new row takes the parent folder's favorites, and AddToOffline gives it the
                // parent row's root.
                await AddToOffline(document.Id, document.ProjectId, ItemType.Document, document.ParentFolderId,
                    downloadedItemOfParentFolder.Favorites);
                return true;
            }

            return false;
        }

        private async Task<IList<DownloadedItem>> GetCurrentlyDownloadedOldRevisions(Document document)
        {
            // Rows of every other revision of this document in its project; the document's own id
            // is excluded.
            var allRevisions = (await _documentService.GetRevisionsForDocument(document.Id));
            var revisionIds = allRevisions
                .Select(d => d.Id).Except(new[] { document.Id }).ToArray();
            return await GetDownloadItems(document.ProjectId, revisionIds, ItemType.Document);
        }

        private async Task<bool> AddOfflineDocumentWithRevisions(Account account, Document document)
        {
            var currentlyDownloadedOldRevisions = await GetCurrentlyDownloadedOldRevisions(document);

            if (currentlyDownloadedOldRevisions.Any())
            {
                // The current revision inherits the favorites of all offline older revisions. Once
                // it is ready to download, their rows and files are removed. A non-current
                // revision next to offline ones is not added.
                if (document.IsCurrentRevision)
                {
                    var favoriteIds = currentlyDownloadedOldRevisions.SelectMany(x => x.Favorites).Distinct();
                    var item = await AddToOffline(document.Id, document.ProjectId, ItemType.Document,
                        document.ParentFolderId, favoriteIds, account);
                    if (item.IsDocumentReadyToBeDownloaded)
                    {
                        await DeleteDownloadedRevisions(account, currentlyDownloadedOldRevisions.ToArray());
                    }

                    _logger.Info(
                        $"Document {document.Name} with revision {document.RevisionName} is being queued to download because of a previous revision.");
                    return item.IsDocumentReadyToBeDownloaded;
                }

                return false;
            }

            // With no older revision offline, the parent-folder rule decides instead.
            return await AddOfflineDocumentIfParentFolderIsOfflined(account, document);
        }

        private async Task<bool> UpdateDocumentDownloadItem(Account account,
            IRepository<DownloadedItem> downloadItemRepo, DownloadedItem downloadItem, Document document)
        {
            // A Downloaded row is left untouched, and no download is queued for it.
            if (downloadItem.Status == DownloadStatus.Downloaded)
            {
                return false;
            }

            downloadItem.Status = await GetProcessingStatus(downloadItem);

            await downloadItemRepo.Update(downloadItem);
            // Older revisions are cleaned up only once the current revision has become Queued, so
            // they stay available while it is still Processing.
            if (downloadItem.Status == DownloadStatus.Queued &&
                document.RevisionOf.HasValue && document.IsCurrentRevision)
            {
                var currentlyDownloadedOldRevisions = await GetCurrentlyDownloadedOldRevisions(document);
                await DeleteDownloadedRevisions(account, currentlyDownloadedOldRevisions.ToArray());
            }

            await UpdateParentAndRootProgressAndStatus(downloadItemRepo, downloadItem);
            // The returned flag tells the caller whether to queue this document for download.
            return downloadItem.IsDocumentReadyToBeDownloaded;
        }


        public async Task AddOrUpdateOfflineDocumentIfNeeded(Account account, IEnumerable<Document> documents,
            Guid projectId)
        {
            if (documents.None())
            {
                return;
            }

            var downloadItemRepo = await GetDownloadedItemRepository(account);
            var documentsToDownload = new List<Document>();

            // Existing rows for these document ids and every offline folder row of the project are
            // loaded once for the whole batch.
            var downloadItems = await GetDownloadItems(projectId, documents.Select(d => d.Id).ToList());
            var downloadFolders = await GetDownloadItems(projectId, itemType: ItemType.Folder);
            // Left outer joins pair each document with its own row, if any, and with the row of
            // its parent folder, if that folder is offline.
            var docAndDowloads = documents.GroupJoin(downloadItems, document => document.Id, item => item.Id,
                    (document, items) => new { Document = document, DownloadItems = items })
                .SelectMany(item => item.DownloadItems.DefaultIfEmpty(), (doc, item) => new
                    { Document = doc.Document, DownloadItem = item })
                .GroupJoin(downloadFolders, item => item.Document.ParentFolderId, folder => folder.Id,
                    (item, folders) => new { Document = item.Document, DownloadItem = item.DownloadItem, DownloadFolders = folders })
                .SelectMany(docAndDownloads => docAndDownloads.DownloadFolders.DefaultIfEmpty(), (item, folder) => new
                    { Document = item.Document, DownloadItem = item.DownloadItem, DownloadFolder = folder });
            // Whole revision groups, keyed by RevisionOf or the document's own id, are kept when
            // any member has a row or an offline parent folder. Example: a new revision of D in a
            // folder that is not offline is kept because D itself has a row.
            var downloadedItems = docAndDowloads.GroupBy(s => s.Document.RevisionOf ?? s.Document.Id)
                .Where(g => g.Any(s => s.DownloadFolder is not null || s.DownloadItem is not null))
                .SelectMany(g => g)
                .ToList();
            foreach (var item in downloadedItems)
            {
                if (await AddOrUpdateOfflineDocumentIfNeeded(account, downloadItemRepo, item.Document,
                        item.DownloadItem))
                {
                    documentsToDownload.Add(item.Document);
                }
            }

            // Queuing runs under the id of the account that started the update;
            // StartDownloadTasksForNewDocuments stops if the signed-in account has changed.
            await StartDownloadTasksForNewDocuments(account.Id, documentsToDownload);
        }

        private Task<bool> AddOrUpdateOfflineDocumentIfNeeded(Account account,
            IRepository<DownloadedItem> downloadItemRepo, Document document, DownloadedItem downloadItem)
        {
            // An existing row is updated. A revision without a row follows the revision rules. Any
            // other document is added only when its parent folder is offline.
            if (downloadItem != null)
            {
                return UpdateDocumentDownloadItem(account, downloadItemRepo, downloadItem, document);
            }
            else if (document.RevisionOf.HasValue)
            {
                return AddOfflineDocumentWithRevisions(account, document);
            }

            return AddOfflineDocumentIfParentFolderIsOfflined(account, document);
        }
    }
}
