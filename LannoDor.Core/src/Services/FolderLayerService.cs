/*
 * Reads and edits folder layers kept in the signed-in account's user database, and pulls remote
 * changes from the annotation service into it. A lookup by project widens the given folders with
 * their child folders and with the parent folders of the given documents, then queries layers for
 * that set, matching a null id to layers at the project root. SyncDown runs only while connected
 * and lets callers share one running sync task. A sync sends the stored row version and
 * modified-since value, writes active layers, deletes inactive ones, and then records the new row
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Linq;
using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;

using LannoDor.Client.Interfaces;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Services
{
    public class FolderLayerService : IFolderLayerService
    {
        private readonly ILogger _logger;
        private readonly IAccountService _accountService;
        private readonly IDatabaseService _databaseService;
        private readonly IFolderService _folderService;
        private readonly IDocumentService _documentService;
        private readonly AnnotationServiceClient _annotationServiceClient;
        private readonly IConnectivityService _connectivityService;
        /// <summary>
        /// Resolved from the IoC container on first use rather than injected, then reused.
        /// </summary>
        private readonly Lazy<IProjectSyncService> _projectSyncService = new(() => Mvx.IoCProvider.Resolve<IProjectSyncService>());
        /// <summary>
        /// Holds the latest sync task, so a call made while it is still running awaits the same
        /// task instead of starting another.
        /// </summary>
        private Task _currentSyncDown;

        public FolderLayerService(IAccountService accountService, 
            IDatabaseService databaseService, 
            IFolderService folderService, 
            IDocumentService documentService,
            AnnotationServiceClient annotationServiceClient,
            IConnectivityService connectivityService,
            ILoggerFactory loggerFactory)
        {
            _accountService = accountService;
            _databaseService = databaseService;
            _folderService = folderService;
            _documentService = documentService;
            _annotationServiceClient = annotationServiceClient;
            _connectivityService = connectivityService;
            _logger = loggerFactory.GetLogger<FolderLayerService>();
        }

        public async Task<IEnumerable<FolderLayer>> GetFolderLayers(Guid projectId, Guid[] folderIds, Guid[] documentIds, bool includeSubFolders = true)
        {
            var relatedFolderIds = await GetRelatedFolderIds(projectId, folderIds, documentIds, includeSubFolders);
            
            // When no folders or documents lead to any ids, an empty result is returned without
            // opening the database.
            if (relatedFolderIds.None())
            {
                return [];
            }

            // Parent folder ids of documents can be null for documents at the project root, so
            // root layers, which have a null FolderId, must match too.
            var includeRoot = relatedFolderIds.Any(id => id == null);

            // Get folder layers from local database
            var userDb = await _databaseService.GetUserDatabase(_accountService.Account);
            var folderLayerRepo = await userDb.GetRepository<FolderLayer>();

            // The id set is passed beside a builder that receives it as ids and returns the
            // filter; results are ordered by Name.
            return await folderLayerRepo.List(
                relatedFolderIds,
                ids => l => l.ProjectId == projectId &&
                           ((includeRoot && l.FolderId == null) || ids.Contains(l.FolderId)),
                l => l.Name);
        }

        private async Task<Guid?[]> GetRelatedFolderIds(Guid projectId, Guid[] folderIds, Guid[] documentIds, bool includeSubFolders = true)
        {
            // Folder ids become Guid? so document parents, which may be null, fit in the same
            // list.
            var result = folderIds.Safe().OfType<Guid?>().ToList();
            if (includeSubFolders && folderIds.Safe().Any())
            {
                // Get children folder ids from folders, if is necessary
                Guid?[] childrenFolderIds = (await folderIds.SelectManyAsync(async folderId => await _folderService.GetChildrenFolders(projectId, folderId))).Select(f => f.Id).Distinct().OfType<Guid?>().ToArray();
                // Child ids are distinct among themselves but appended with AddRange, so they may
                // repeat a requested id; the Contains filter is unaffected by repeats.
                result.AddRange(childrenFolderIds);
            }
            if (documentIds.Safe().Any())
            {
                var parentFolderIds = await _documentService.GetParentFolderIds(projectId, documentIds).ToArrayAsync();
                // AddDistinctRange keeps a parent folder that is already listed from being added
                // twice.
                result.AddDistinctRange(parentFolderIds);
            }
            return result.ToArray();
        }

        public async Task<List<FolderLayer>> GetFolderLayers(Guid[] folderLayerIds)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<FolderLayer>();

            return await repo.List(folderLayerIds, ids => l => ids.Contains(l.Id));
        }

        public async Task<FolderLayer> GetFolderLayer(Guid folderLayerId)
        {
            // Returns null when no stored layer has this id.
            return (await GetFolderLayers([folderLayerId])).FirstOrDefault();
        }

        public Task UpdateLayerVisibility(Guid folderLayerId, bool isVisible)
        {
            return UpdateLayersVisibility([folderLayerId], isVisible);
        }

        public async Task UpdateLayersVisibility(Guid[] folderLayerIds, bool isVisible)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<FolderLayer>();
            // Ids with no stored layer are skipped, and only the rows found are updated.
            var folderLayers = await GetFolderLayers(folderLayerIds);
            folderLayers.Do(f => f.IsVisible = isVisible);
            await repo.UpdateAll(folderLayers);
        }

        public async Task<bool> GetLayerVisibility(Guid folderLayerId)
        {
            var folderLayer = await GetFolderLayer(folderLayerId);
            return folderLayer.IsVisible;
        }
        
        public async Task AddNewFolderLayer(LayerViewModel layerViewModel)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<FolderLayer>();

            //Add folderLayer
            var annotationDb = new FolderLayer
            {
                Id = layerViewModel.ConnectedWithFolderLayerId.GetValueOrDefault(),
                ProjectId = layerViewModel.ProjectId,
                FolderId = layerViewModel.Document.ParentFolderId,
                Name = layerViewModel.Name,
                Permission = layerViewModel.Permission,
                IsActive = true,
                IsVisible = layerViewModel.IsVisible
            };
            // The new layer's Id comes from ConnectedWithFolderLayerId, or Guid.Empty when that is
            // null. Its folder is the document's parent folder, and it is stored as active.
            await repo.Insert(annotationDb);
        }

        private IProjectSyncService ProjectSyncService => _projectSyncService.Value;

        public async Task SyncDown(Guid projectId)
        {
            // Do not SyncDown if no internet to save ressource and avoid error toast
            if (!_connectivityService.IsConnected)
            {
                return;
            }
            
            // A new sync starts when there is none or the last one has completed, faulted or been
            // cancelled. Otherwise the running task is reused; for example, a second call made
            // while the first is still waiting on the server gets the same task.
            if (!(_currentSyncDown is { IsCompleted: false, IsFaulted: false }) || _currentSyncDown.IsCanceled)
            {
                _currentSyncDown = SyncDownInternal(projectId);
            }

            await _currentSyncDown;
        }

        private async Task SyncDownInternal(Guid projectId)
        {
            var userDb = await _databaseService.GetUserDatabase(_accountService.Account);

            // The row version and modified-since value in this sync record are sent to the service
            // with the request.
            var projectSync = await ProjectSyncService.GetProjectSync(projectId, ProjectSyncType.FolderLayers);

            var response = await _annotationServiceClient.GetFolderLayers(projectId, projectSync.RowVersion, projectSync.ModifiedSince);

            if (!response.IsSuccessful)
            {
                _logger.Error(response.Exception, "Unable to sync folder layers. Response status: {0}. Response message: {1}.", response.StatusCode, response.ErrorMessage ?? "None");
                // On failure the sync record is left unchanged, so the next sync sends the same
                // row version again.
                return;
            }

            var payload = response.Payload;

            await UpdateFolderLayers(userDb, payload.FolderLayers);

            // Updated only after the layers are written. A missing RequestDate is stored as
            // default(DateTime).
            await ProjectSyncService.UpdateProjectSync(userDb, projectSync, payload.RowVersion, payload.RequestDate.GetValueOrDefault());
        }
        
        private async Task UpdateFolderLayers(IDatabaseConnection userDb, IList<FolderLayer> folderLayers)
        {
            if (folderLayers.None())
            {
                return;
            }

            var repository = await userDb.GetRepository<FolderLayer>();

            // The server marks removed layers as inactive. Active layers are inserted or updated,
            // and inactive ones are deleted by Id.
            var folderLayersToAddOrUpdate = folderLayers.Where(x => x.IsActive).ToArray();
            var folderLayersToRemove = folderLayers.Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(folderLayersToAddOrUpdate);

            await repository.DeleteAll(folderLayersToRemove, x => x.Id);
        }
    }
}
