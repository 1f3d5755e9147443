/*
 * Keeps a user's favorites (named lists tied to a project) and their folder and document entries
 * in the per-user local database, and pushes and pulls them to and from a remote favorites
 * service. Each edit writes locally first and flags rows with IsDirty, and deletes are soft:
 * IsActive is set to false. A sync-up then sends the dirty rows for a project and, once the server
 * accepts them, clears the flags or removes the inactive rows for good. Sync-down asks the server
 * for changes since a per-project ProjectSync timestamp and merges them in. Both directions share
 * one in-flight task each, so overlapping callers await the same run.
 */
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Client;
using System.Linq;
using System;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Logging;
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Services
{
    /// <summary>
    /// Public entry point for favorite edits and sync. Every public edit method ends by calling
    /// SyncUp, so callers never have to trigger the push themselves.
    /// </summary>
    public class FavoriteService : IFavoriteService
    {
        private readonly IAccountService _accountService;
        private readonly IDatabaseService _db;
        private readonly IDocumentService _documentService;
        private readonly IDocumentDownloadService _documentDownloadService;
        private readonly FavoriteServiceClient _favoriteServiceClient;
        private readonly IConnectivityService _connectivityService;
        private readonly ILogger _logger;
        /// <summary>
        /// In-flight sync-down run; SyncDown reuses it while it is still running, so concurrent
        /// callers share one result.
        /// </summary>
        private Task<SyncResult> _currentSyncDown;
        /// <summary>
        /// In-flight sync-up run, shared in the same way as the sync-down task so that two pushes
        /// of the same dirty rows do not overlap.
        /// </summary>
        private Task _currentSyncUp;

        public FavoriteService(
            IAccountService accountService,
            IDatabaseService databaseService,
            IDocumentService documentService,
            IDocumentDownloadService documentDownloadService,
            FavoriteServiceClient favoriteServiceClient,
            IConnectivityService connectivityService,
            ILoggerFactory loggerFactory)
        {
            _accountService = accountService;
            _db = databaseService;
            _documentService = documentService;
            _documentDownloadService = documentDownloadService;
            _favoriteServiceClient = favoriteServiceClient;
            _connectivityService = connectivityService;
            _logger = loggerFactory.GetLogger<FavoriteService>();
        }

        public async Task<Favorite> GetFavorite(Guid favoriteId)
        {
            // Single throws when the id matches no row or more than one, so callers get an
            // exception rather than null for an unknown id.
            return (await GetFavorites(new List<Guid> { favoriteId })).Single();
        }

        public async Task<List<Favorite>> GetFavorites(List<Guid> favoriteIds)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepo = await userDb.GetRepository<Favorite>();
            // Reads every stored favorite whose id is in the list, including inactive ones waiting
            // to be synced; ids with no row are simply absent from the result.
            return await favoriteRepo.AsQueryable().Where(f => favoriteIds.Contains(f.Id)).ToListAsync();
        }

        public async Task AddFavoriteItemToFavorite(Guid favoriteId, Guid projectId, List<Guid> itemIds, FavoriteItem.ItemType type)
        {
            // Dispatches on the item type; any type other than Folder or Document falls through
            // and does nothing.
            switch (type)
            {
                case FavoriteItem.ItemType.Folder:
                    await AddFoldersToFavorite(favoriteId, projectId, itemIds);
                    break;
                case FavoriteItem.ItemType.Document:
                    await AddDocumentsToFavorite(favoriteId, projectId, itemIds);
                    break;
            }
        }

        public async Task<Favorite> CreateFavorite(string name, Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepo = await userDb.GetRepository<Favorite>();

            // The name is trimmed before saving, so " Plans " is stored as "Plans", the same form
            // RenameFavorite compares against.
            name = name.Trim();
            // A new favorite starts active and dirty, so the SyncUp below sends it; the owner is
            // the signed-in account.
            var _favoriteToAdd = new Favorite
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                Name = name,
                IsActive = true,
                IsDirty = true,
                ModifiedOn = DateTime.Now,
                OwnerId = _accountService.Account.Id
            };

            await favoriteRepo.Insert(_favoriteToAdd);
            await SyncUp(projectId);
            return _favoriteToAdd;
        }

        public async Task DeleteFavorite(Guid favoriteId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepo = await userDb.GetRepository<Favorite>();
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();

            // Get is assumed to return the row; the lookup result is dereferenced below without a
            // null check.
            var favoriteToDelete = await favoriteRepo.Get(f => f.Id == favoriteId);
            var favoriteItems = await favoriteItemRepo.List(x => x.FavoriteId == favoriteId);
            // Items are soft-deleted first through the shared removal path, which also pushes them
            // and clears their downloaded files.
            await RemoveItemsFromFavorite(favoriteId, favoriteItems.Select(fi => fi.ItemId).ToList(), false);

            favoriteToDelete.ModifiedOn = DateTimeOffset.Now;
            favoriteToDelete.IsDirty = true;
            // The favorite itself is only marked inactive here; SyncUpInternal deletes the row
            // locally once the server has accepted the change.
            favoriteToDelete.IsActive = false;
            await favoriteRepo.Update(favoriteToDelete);

            // Clears any offline copies held for the favorite as a whole, after its items have
            // been handled.
            await _documentDownloadService.DeleteDownloadedItemsIfNeeded(_accountService.Account, new[] { favoriteId }, false, true);

            await SyncUp(favoriteToDelete.ProjectId);
        }

        public async Task RenameFavorite(Guid favoriteId, string newName)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepo = await userDb.GetRepository<Favorite>();

            // The new name is trimmed so it compares and stores the same way CreateFavorite saves
            // names.
            newName = newName.Trim();
            var favoriteToUpdate = await favoriteRepo.Find(favoriteId);
            // string.Equals is an ordinal, case-sensitive comparison: renaming "Plans" to "Plans "
            // trims to an equal value and returns early, while "plans" counts as a change and is
            // saved and synced.
            if (favoriteToUpdate.Name.Equals(newName))
            {
                return; // prevent sync invoking for no reason
            }
            favoriteToUpdate.Name = newName;
            favoriteToUpdate.IsDirty = true;
            favoriteToUpdate.ModifiedOn = DateTimeOffset.Now;
            await favoriteRepo.Update(favoriteToUpdate);
            await SyncUp(favoriteToUpdate.ProjectId);
        }

        public async Task RemoveFavoriteItemFromFavorite(Guid favoriteId, List<Guid> itemIds, FavoriteItem.ItemType type)
        {
            // Same dispatch as for adding; an unknown type is ignored.
            switch (type)
            {
                case FavoriteItem.ItemType.Folder:
                    await RemoveFoldersFromFavorite(favoriteId, itemIds);
                    break;
                case FavoriteItem.ItemType.Document:
                    await RemoveDocumentsFromFavorite(favoriteId, itemIds);
                    break;
            }
        }

        public async Task RemoveItemFromFavorite(Guid favoriteId, Guid itemId, bool skipDeletingDownloadedItem = false)
        {
            // Wraps the single id in a list so all removal goes through RemoveItemsFromFavorite.
            await RemoveItemsFromFavorite(favoriteId, new List<Guid> { itemId }, skipDeletingDownloadedItem);
        }

        /// <summary>
        /// Soft-deletes the given items of one favorite, pushes the change, then optionally removes
        /// their downloaded files. Ids that are not in this favorite match no row and are ignored.
        /// </summary>
        public async Task RemoveItemsFromFavorite(Guid favoriteId, List<Guid> itemIds, bool skipDeletingDownloadedItem = false)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
            var favoriteRepo = await userDb.GetRepository<Favorite>();
            // The favorite is loaded only for its ProjectId, which scopes both the sync and the
            // download cleanup.
            var favorite = await favoriteRepo.Get(f => f.Id == favoriteId);

            var favoriteItemsToDelete = await favoriteItemRepo
                .AsQueryable()
                .Where(fi => itemIds.Contains(fi.ItemId) && fi.FavoriteId == favoriteId)
                .ToListAsync();

            // Rows are marked inactive and dirty rather than deleted, so the server still learns
            // about the removal; SyncUpInternal deletes them locally after a successful push.
            foreach (var currentFavoriteItem in favoriteItemsToDelete)
            {
                currentFavoriteItem.IsDirty = true;
                currentFavoriteItem.IsActive = false;
                currentFavoriteItem.ModifiedOn = DateTimeOffset.Now;
                await favoriteItemRepo.UpdateAll(favoriteItemsToDelete);
            }
            await SyncUp(favorite.ProjectId);

            // Callers that are about to add a replacement entry, such as
            // UpdateDocumentEntryInFavorite, pass true to keep the downloaded file.
            if (!skipDeletingDownloadedItem)
            {
                // Cleanup runs after the sync and uses the ids of the rows actually found, not the
                // raw input list.
                await _documentDownloadService.DeleteDownloadedFavoriteItemsIfNeeded(_accountService.Account, favorite.ProjectId, favoriteItemsToDelete.Select(f => f.ItemId), favoriteId);
            }
        }

        /// <summary>
        /// Applies one permission to several favorites in a single UpdateAll, then syncs the given
        /// project, which is not checked against each favorite's own ProjectId.
        /// </summary>
        public async Task UpdateFavoritesPermission(List<Guid> favoriteIds, Guid projectId, FavoritePermission permission, List<Guid> users)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepo = await userDb.GetRepository<Favorite>();

            var favoritesToUpdate = await favoriteRepo.AsQueryable().Where(f => favoriteIds.Contains(f.Id)).ToListAsync();
            foreach (var currentFavoriteToUpdate in favoritesToUpdate)
            {
                currentFavoriteToUpdate.Permission = permission;
                // Only the OnlyForPeople permission carries a user list; any other permission
                // clears UserIds so no stale list is sent to the server.
                if (permission == FavoritePermission.OnlyForPeople)
                {
                    currentFavoriteToUpdate.ReplaceUsers(users);
                }
                else
                {
                    currentFavoriteToUpdate.UserIds = string.Empty;
                }
                currentFavoriteToUpdate.ModifiedOn = DateTimeOffset.Now;
                currentFavoriteToUpdate.IsDirty = true;
            }
            await favoriteRepo.UpdateAll(favoritesToUpdate);
            await SyncUp(projectId);
        }

        /// <summary>
        /// Pushes local changes before pulling, so pending edits reach the server first; the result
        /// is true only when the download brought back at least one favorite or item.
        /// </summary>
        public async Task<bool> SyncAll(Guid? projectId = null)
        {
            await SyncUp(projectId);
            return await SyncDown(projectId);
        }

        public async Task SyncUp(Guid? projectId = null)
        {
            // Offline calls return at once; dirty rows stay flagged and go out on a later sync.
            if (!_connectivityService.IsConnected)
            {
                return;
            }

            // A new run starts only when none has started or the previous one has ended. While one
            // is running, a caller awaits it even if it passed a different projectId, so that
            // project's changes wait for a later call.
            if (_currentSyncUp == null || _currentSyncUp.IsCompleted || _currentSyncUp.IsFaulted || _currentSyncUp.IsCanceled)
            {
                _currentSyncUp = SyncUpInternal(projectId);
            }
            // Awaiting the shared task also rethrows its exception to each waiting caller if the
            // run faulted.
            await _currentSyncUp;
        }

        public async Task<bool> SyncDown(Guid? projectId = null)
        {
            if (!_connectivityService.IsConnected)
            {
                // Offline counts as "no updates", so callers do not refresh.
                return false;
            }

            // Same sharing rule as SyncUp: a second caller joins the running download and its
            // projectId is not used.
            if (_currentSyncDown == null || _currentSyncDown.IsCompleted || _currentSyncDown.IsFaulted || _currentSyncDown.IsCanceled)
            {
                _currentSyncDown = SyncDownInternal(projectId);
            }
            var syncResult = await _currentSyncDown;
            // Converts the three-way sync result to a bool; only WithUpdates yields true.
            return syncResult == SyncResult.WithUpdates;
        }

        /// <summary>
        /// Moves a favorite entry to a document's current revision. The old entry is removed while
        /// keeping its downloaded file, then the new revision id is added. When currentRevision is
        /// null the entry is only removed.
        /// </summary>
        public async Task UpdateDocumentEntryInFavorite(FavoriteItem favoriteItem, Document currentRevision)
        {
            await RemoveItemFromFavorite(favoriteItem.FavoriteId, favoriteItem.ItemId, true);
            if (currentRevision != null)
            {
                await AddFavoriteItemToFavorite(favoriteItem.FavoriteId, favoriteItem.ProjectId, new() { currentRevision.Id }, FavoriteItem.ItemType.Document);
            }
        }

        /// <summary>
        /// For each document id, reuses an existing favorite entry when there is one and inserts a
        /// new one otherwise, then pushes once for the whole batch.
        /// </summary>
        private async Task AddDocumentsToFavorite(Guid favoriteId, Guid projectId, List<Guid> documentIds)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();

            foreach (var documentId in documentIds)
            {
                // The id must resolve to a current revision; the entry itself stores the id as
                // passed in, not the revision's id.
                var matchingDocuments = await _documentService.FindCurrentRevision(documentId);
                if (matchingDocuments == null)
                {
                    return;
                }

                // The existing-entry lookup is keyed by project, favorite and item, and finds
                // inactive rows too, so re-adding a removed document revives its row instead of
                // creating a duplicate.
                var favoriteItemToAddOrUpdate = await favoriteItemRepo.AsQueryable()
                                                          .Where(x => x.ProjectId == projectId && x.FavoriteId == favoriteId && x.ItemId == documentId)
                                                          .FirstOrDefaultAsync();
                if (favoriteItemToAddOrUpdate == null)
                {
                    favoriteItemToAddOrUpdate = new FavoriteItem
                    {
                        Id = Guid.NewGuid(),
                        ProjectId = projectId,
                        FavoriteId = favoriteId,
                        ModifiedOn = DateTimeOffset.Now,
                        ItemId = documentId,
                        Type = FavoriteItem.ItemType.Document,
                        IsActive = true,
                        IsDirty = true
                    };
                    await favoriteItemRepo.Insert(favoriteItemToAddOrUpdate);
                }

                // A freshly inserted row is already active and skips this block; only a previously
                // soft-deleted row is reactivated, re-flagged dirty and updated.
                if (!favoriteItemToAddOrUpdate.IsActive)
                {
                    favoriteItemToAddOrUpdate.IsActive = true;
                    favoriteItemToAddOrUpdate.IsDirty = true;
                    favoriteItemToAddOrUpdate.ModifiedOn = DateTimeOffset.Now;

                    await favoriteItemRepo.Update(favoriteItemToAddOrUpdate);
                }
            }

            await SyncUp(projectId);
        }

        /// <summary>
        /// Same upsert as for documents but with no revision lookup, so any folder id is accepted;
        /// entries are typed Folder.
        /// </summary>
        private async Task AddFoldersToFavorite(Guid favoriteId, Guid projectId, List<Guid> folderIds)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();

            foreach (var folderId in folderIds)
            {
                var favoriteItemToAddOrUpdate = await favoriteItemRepo.AsQueryable()
                                                                       .Where(x => x.ProjectId == projectId && x.FavoriteId == favoriteId && x.ItemId == folderId)
                                                                       .FirstOrDefaultAsync();
                if (favoriteItemToAddOrUpdate == null)
                {
                    favoriteItemToAddOrUpdate = new FavoriteItem
                    {
                        Id = Guid.NewGuid(),
                        ProjectId = projectId,
                        FavoriteId = favoriteId,
                        ModifiedOn = DateTimeOffset.Now,
                        ItemId = folderId,
                        Type = FavoriteItem.ItemType.Folder,
                        IsActive = true,
                        IsDirty = true
                    };
                    await favoriteItemRepo.Insert(favoriteItemToAddOrUpdate);
                }

                // Reactivation follows the same rule as for documents: an inactive row is revived
                // and marked dirty so the next push carries it.
                if (!favoriteItemToAddOrUpdate.IsActive)
                {
                    favoriteItemToAddOrUpdate.IsActive = true;
                    favoriteItemToAddOrUpdate.IsDirty = true;
                    favoriteItemToAddOrUpdate.ModifiedOn = DateTimeOffset.Now;

                    await favoriteItemRepo.Update(favoriteItemToAddOrUpdate);
                }
            }
            await SyncUp(projectId);
        }

        /// <summary>
        /// Resolves each id to its Folder-typed entry in this favorite using FirstAsync, then
        /// removes those entries through the shared soft-delete path.
        /// </summary>
        private async Task RemoveFoldersFromFavorite(Guid favoriteId, List<Guid> FolderIds)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();

            var favoriteItemsToDelete = new List<FavoriteItem>();
            foreach (var currentId in FolderIds)
            {
                favoriteItemsToDelete.Add(await favoriteItemRepo.AsQueryable().Where(x => x.FavoriteId == favoriteId && x.Type == FavoriteItem.ItemType.Folder && x.ItemId == currentId).FirstAsync());
            }

            await RemoveItemsFromFavorite(favoriteId, favoriteItemsToDelete.Select(fi => fi.ItemId).ToList(), false);
        }

        /// <summary>
        /// Expands each document id to all of its revisions and removes every entry of this
        /// favorite that points at any of them. For example, if a document has revisions A and B
        /// and the favorite holds B, passing A removes B.
        /// </summary>
        private async Task RemoveDocumentsFromFavorite(Guid favoriteId, List<Guid> documentIds)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();

            var favoriteItemsToDelete = new List<FavoriteItem>();
            foreach (var currentId in documentIds)
            {
                var matchingDocuments = (await _documentService.GetRevisionsForDocument(currentId)).ToList();
                // The favorite's document entries are reloaded on each pass; a revision found from
                // two input ids can be listed twice, which is harmless because the removal matches
                // with Contains.
                var favoriteItemsOfFavorite = await favoriteItemRepo.List(x => x.FavoriteId == favoriteId && x.Type == FavoriteItem.ItemType.Document);
                favoriteItemsToDelete.AddRange(
                    favoriteItemsOfFavorite.Where(x => matchingDocuments.Select(d => d.Id).Contains(x.ItemId)).ToList()
                );
            }

            await RemoveItemsFromFavorite(favoriteId, favoriteItemsToDelete.Select(fi => fi.ItemId).ToList(), false);
        }

        private async Task SyncUpInternal(Guid? projectId = null)
        {
            // A missing account means the user signed out; dirty rows stay in the database for the
            // next run.
            if (_accountService.Account == null)
            {
                _logger.Warn("User disconnected, syncing up next time");
                return;
            }

            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var favoriteRepository = await userDb.GetRepository<Favorite>();
            var favoriteItemRepository = await userDb.GetRepository<FavoriteItem>();
            var projectSyncRepository = await userDb.GetRepository<ProjectSync>();


            List<ProjectSync> projectSyncs = new List<ProjectSync>();
            List<Favorite> allFavorites = new List<Favorite>();
            // With a projectId, at most one ProjectSync is looked up and it may be null; without
            // one, all FavoriteMobile sync records are used, so a project that has never synced
            // down is skipped.
            if (projectId != null)
            {
                projectSyncs.Add(await projectSyncRepository.Get(ps => ps.ProjectId == projectId && ps.ProjectSyncType == ProjectSyncType.FavoriteMobile));
            }
            else
            {
                projectSyncs.AddRange(await projectSyncRepository.List(ps => ps.ProjectSyncType == ProjectSyncType.FavoriteMobile));
            }

            foreach (var currentProjectSync in projectSyncs)
            {
                // A null record is only usable when an explicit projectId can stand in for it;
                // otherwise the loop stops.
                if (currentProjectSync == null && projectId == null)
                {
                    break;
                }

                // Falls back to the requested projectId, so a project with no ProjectSync yet can
                // still push its local edits.
                var currentProjectId = currentProjectSync == null ? projectId : currentProjectSync.ProjectId;

                var dirtyFavorites = new List<Favorite>();
                var dirtyFavoriteItems = new List<FavoriteItem>();
                allFavorites.AddRange(await favoriteRepository.AsQueryable().Where(f => f.ProjectId == currentProjectId).ToListAsync());
                dirtyFavorites.AddRange(allFavorites.Where(f => f.IsDirty).ToArray());
                var allFavoriteGuids = allFavorites.Select(df => df.Id).ToList();
                // Dirty items are selected by the ids of the favorites gathered so far, so an item
                // is pushed only when its favorite is stored locally.
                dirtyFavoriteItems.AddRange(await favoriteItemRepository.AsQueryable().Where(fi => fi.IsDirty && allFavoriteGuids.Contains(fi.FavoriteId)).ToListAsync());


                // Nothing is sent when there are no dirty rows, which keeps a call with no edits
                // from reaching the server.
                if (dirtyFavorites.Count > 0 || dirtyFavoriteItems.Count > 0)
                {
                    // Favorites and items go in one request; the local flags are only changed
                    // after the server reports success.
                    var response = await _favoriteServiceClient.SyncUpFavorites(dirtyFavorites, dirtyFavoriteItems);
                    if (!response.IsSuccessful)
                    {
                        _logger.Error("SyncUp: Sync failed with server " + response.ErrorMessage);
                        // On failure the remaining projects are skipped and every row keeps
                        // IsDirty, so the same changes are sent again on the next sync.
                        break;
                    }

                    // After a successful push, active rows are kept with IsDirty cleared, and
                    // soft-deleted rows are removed locally because the server now has their
                    // deletion.
                    foreach (var currentFavoriteItem in dirtyFavoriteItems)
                    {
                        if (currentFavoriteItem.IsActive)
                        {
                            currentFavoriteItem.IsDirty = false;
                            currentFavoriteItem.ModifiedOn = DateTimeOffset.Now;
                            await favoriteItemRepository.Update(currentFavoriteItem);
                        }
                        else
                        {
                            await favoriteItemRepository.Delete(currentFavoriteItem);
                        }
                    }

                    // Favorites get the same treatment as items, after the items, so an inactive
                    // favorite's item rows are handled before the favorite row goes.
                    foreach (var currentFavorite in dirtyFavorites)
                    {
                        if (currentFavorite.IsActive)
                        {
                            currentFavorite.IsDirty = false;
                            currentFavorite.ModifiedOn = DateTimeOffset.Now;
                            await favoriteRepository.Update(currentFavorite);
                        }
                        else
                        {
                            await favoriteRepository.Delete(currentFavorite);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// syncs down all the favorites and favorite items defined by their modified on date
        /// </summary>
        /// <param name="projectId">
        /// if not null syncs down only for the favorites and favorite items of this project
        /// otherwise syncs for the favorites and favorite items of all the projects
        /// </param>
        /// <returns>WithUpdates if this sync gave back at least one favorite or favorite item</returns>
        private async Task<SyncResult> SyncDownInternal(Guid? projectId = null)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var projectSyncRepository = await userDb.GetRepository<ProjectSync>();
            var projectRepository = await userDb.GetRepository<Project>();
            var syncResult = SyncResult.NoUpdates;

            var favoriteProjectStructure = new FavoriteStructure();
            var currentProjects = new List<Project>();
            // A specific project is loaded by id; otherwise every locally known project is
            // visited.
            if (projectId != null)
            {
                currentProjects.Add(await projectRepository.Get(p => p.Id == projectId.Value));
            }
            else
            {
                currentProjects.AddRange(await projectRepository.AsQueryable().ToListAsync());
            }
            foreach (var currentProject in currentProjects)
            {
                // check for project sync type
                var currentProjectSync = await projectSyncRepository.Get(ps => ps.ProjectId == currentProject.Id && ps.ProjectSyncType == ProjectSyncType.FavoriteMobile);

                // A first-time download happens only for an explicitly requested project: it
                // fetches without a since-date and creates the ProjectSync record that later runs
                // use. In an all-projects run, projects without a record are skipped.
                if (currentProjectSync == null && projectId != null)
                {
                    var favoriteProjectSyncResult = await _favoriteServiceClient.SyncDownFavorites(currentProject.Id);
                    favoriteProjectStructure = favoriteProjectSyncResult?.Payload;
                    currentProjectSync = new ProjectSync { 
                        ModifiedSince = DateTimeOffset.Now,
                        Id = Guid.NewGuid(),
                        ProjectId = currentProject.Id,
                        ProjectSyncType = ProjectSyncType.FavoriteMobile
                    };
                }
                else if (currentProjectSync != null)
                {
                    // Later downloads ask only for changes made after the stored ModifiedSince.
                    var favoriteProjectSyncResult = await _favoriteServiceClient.SyncDownFavorites(currentProject.Id, currentProjectSync.ModifiedSince);
                    favoriteProjectStructure = favoriteProjectSyncResult?.Payload;
                }

                // A null payload or empty lists count as no updates, and the timestamp is left as
                // it was.
                if (currentProjectSync != null && (favoriteProjectStructure?.FavoriteDtos?.Count > 0 || favoriteProjectStructure?.FavoriteItemDtos?.Count > 0))
                {
                    syncResult = SyncResult.WithUpdates;
                    // Items are merged before favorites, so the cascade in UpdateFavorites also
                    // removes item rows of a deactivated favorite that were just written.
                    await UpdateFavoriteItems(userDb, favoriteProjectStructure);
                    await UpdateFavorites(userDb, favoriteProjectStructure);
                    // The next download starts from this moment, set only after the merge has
                    // finished.
                    currentProjectSync.ModifiedSince = DateTimeOffset.Now;
                }

                // The record is always saved when one exists, so a newly created record is stored
                // even when the first download brought nothing back.
                if (currentProjectSync != null)
                {
                    await projectSyncRepository.InsertOrUpdate(currentProjectSync);
                }
            }
            return syncResult;
        }

        /// <summary>
        /// Merges server favorites into the local database: inactive ones are deleted together with
        /// their items, and active ones are inserted or overwritten as clean rows.
        /// </summary>
        internal async Task UpdateFavorites(IDatabaseConnection userDb, FavoriteStructure favoriteStructure)
        {
            var favoriteRepository = await userDb.GetRepository<Favorite>();
            var favoriteItemRepository = await userDb.GetRepository<FavoriteItem>();
            var favoritesToUpsert = new List<Favorite>();
            var favoritesToDelete = new List<Favorite>();
            foreach (var currentFavorite in favoriteStructure.FavoriteDtos)
            {
                if (currentFavorite.IsActive)
                {
                    // A new entity is built from the server data with IsDirty false, so any unsent
                    // local edit to the same favorite is replaced by the server's version.
                    favoritesToUpsert.Add(new()
                    {
                        Id = currentFavorite.Id,
                        ModifiedOn = currentFavorite.ModifiedOn,
                        ProjectId = currentFavorite.ProjectId,
                        Name = currentFavorite.Name,
                        IsDirty = false,
                        IsActive = true,
                        OwnerId = currentFavorite.OwnerId,
                        Permission = currentFavorite.Permission,
                        UserIds = currentFavorite.UserIds
                    });
                }
                else
                {
                    favoritesToDelete.Add(currentFavorite);
                }
            }

            if (favoritesToDelete.Count > 0)
            {
                // Items are removed first, matched by each deleted favorite's Id against the
                // FavoriteId column, so no items are left pointing at a deleted favorite.
                await favoriteItemRepository.DeleteAll(favoritesToDelete, f => f.Id, "FavoriteId");
                await favoriteRepository.DeleteAll(favoritesToDelete, f => f.Id);
            }
            if (favoritesToUpsert.Count > 0)
            {
                // Insert-or-update by Id keeps a single row for each favorite no matter how many
                // times the same change arrives.
                await favoriteRepository.InsertOrUpdateAll(favoritesToUpsert);
            }
        }

        /// <summary>
        /// Merges server favorite items: inactive ones are deleted by their own Id, and active ones
        /// are written as clean, active rows.
        /// </summary>
        internal async Task UpdateFavoriteItems(IDatabaseConnection userDb, FavoriteStructure favoriteStructure)
        {
            var favoriteItemRepository = await userDb.GetRepository<FavoriteItem>();
            var itemsToUpsert = new List<FavoriteItem>();
            var itemsToDelete = new List<FavoriteItem>();
            foreach (var currentFavoriteItem in favoriteStructure.FavoriteItemDtos)
            {
                if (currentFavoriteItem.IsActive)
                {
                    // The server's copy replaces the local row and clears IsDirty, the same way
                    // favorites are handled.
                    itemsToUpsert.Add(new()
                    {
                        Id = currentFavoriteItem.Id,
                        ModifiedOn = currentFavoriteItem.ModifiedOn,
                        ProjectId = currentFavoriteItem.ProjectId,
                        FavoriteId = currentFavoriteItem.FavoriteId,
                        ItemId = currentFavoriteItem.ItemId,
                        Type = currentFavoriteItem.Type,
                        IsActive = true,
                        IsDirty = false
                    });
                }
                else
                {
                    itemsToDelete.Add(currentFavoriteItem);
                }
            }

            if (itemsToDelete.Count > 0)
            {
                // Deletion is keyed only on the item's Id, so an id with no local row removes
                // nothing.
                await favoriteItemRepository.DeleteAll(itemsToDelete, fi => fi.Id);
            }
            if (itemsToUpsert.Count > 0)
            {
                // Upserting by Id lets the same server item arrive again without creating a
                // duplicate.
                await favoriteItemRepository.InsertOrUpdateAll(itemsToUpsert);
            }
        }
    }
}
