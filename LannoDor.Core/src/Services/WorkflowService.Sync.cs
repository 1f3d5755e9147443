/*
 * Keeps local workflow data in step with the server. Saves signal _shouldSyncUpOnSaveSubject, and
 * InitSync turns each true signal into a fire-and-forget SyncUp, which pushes dirty rows per
 * entity and then assignee and discipline changes. SyncDown first pushes local changes, then pulls
 * each entity type page by page between the stored row version and the server's end version, and
 * stores the new version only after every entity finishes. SyncDown and SyncUp each share an
 * in-flight task across concurrent callers. The remaining methods purge local rows: synced-only
 * rows, rows of deleted projects or workflows, filter tables and workflow types.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Linq;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using MvvmCross;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Client.Entities.Workflow.History;
using LannoDor.Core.Extensions;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Core.Helpers;
using LannoDor.Settings;
using IRepositoryExtensions = LannoDor.Core.Extensions.IRepositoryExtensions;
using LannoDor.Client.Entities.Workflow.Sync;


namespace LannoDor.Core.Services
{
    public partial class WorkflowService
    {
        #region Events


        /// <summary>
        /// Only true values start a sync; false signals come from callers that passed their own
        /// connection. Sync errors are not observed by the save that triggered them.
        /// </summary>
        private void InitSync()
        {
            // When changes to local db happen, auto sync up
            _shouldSyncUpOnSaveSubject
                .Where(shouldSync => shouldSync)
                .Subscribe(_ => SyncUp().FireAndForget());
        }
        #endregion Events

        /// <summary>
        /// Records which project _currentSyncDown belongs to, so a request for another project
        /// starts a new task.
        /// </summary>
        private Guid _currentSyncDownProjectId;

        /// <inheritdoc />
        public async Task SyncDown(Guid projectId)
        {
            // Offline, or on devices without workflow support, this returns at once without
            // syncing.
            if (!_connectivityService.IsConnected || ! await _deviceInfo.SupportsWorkflows(_featureService))
            {
                return;
            }

            // Reuses the running task, so concurrent callers share one sync down when they pass
            // the same project id.
            if (_currentSyncDown == null || _currentSyncDown.IsCompleted || _currentSyncDown.IsFaulted || _currentSyncDown.IsCanceled || _currentSyncDownProjectId != projectId)
            {
                // Switching projects replaces the tracked task without cancelling the earlier one,
                // and callers already awaiting it keep awaiting their own task.
                _currentSyncDownProjectId = projectId;
                _currentSyncDown = SyncDownInternal(projectId);
            }

            await _currentSyncDown;
        }

        private async Task SyncDownInternal(Guid projectId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var projectSyncRepo = await db.GetRepository<ProjectSync>();
            var projectRepo = await db.GetRepository<Project>();

            var project = await projectRepo.Get(p => p.Id == projectId);
            // A project without an OrganizationId is passed as Guid.Empty. Unlicensed projects
            // stop here, before any sync up or server call.
            var licensedModules = await _projectService.GetLicensedModules(projectId, project.OrganizationId.GetValueOrDefault(), false);
            if (!licensedModules.OrganizationWorkflow)
            {
                return;
            }
            // Execute sync
            await SyncUp().Safe();

            // The stored RowVersion is the checkpoint from the last completed sync down; null
            // means start from the beginning.
            var projectSync = await projectSyncRepo.Get(x => x.ProjectId == projectId && x.ProjectSyncType == ProjectSyncType.Workflow);
            var startRowVersion = projectSync?.RowVersion;

            var result = await _workflowClient.GetSyncMetadata(projectId, startRowVersion);
            if (!result.IsSuccessful)
            {
                return;
            }

            // When the server demands a full sync, synced rows for this project are deleted and
            // the pull restarts from a null version. Dirty rows stay so they can still be pushed.
            if (result.Payload.ForceFullSync)
            {
                await DeleteNonDirtyItems(projectId);
                startRowVersion = null;
            }

            // Execute sync methods
            await SyncDownEntity<WorkflowHistory, WorkflowHistorySync>(db, projectId, startRowVersion, result.Payload, "AuditEntity",
                (id, start, next, end) => _workflowClient.GetHistory(id, start, next, end)); 
            await SyncDownEntity<WorkflowPriority, WorkflowPrioritySync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowPriority",
                (id, start, next, end) => _workflowClient.GetWorkflowPriorities(id, start, next, end));
            await SyncDownEntity<WorkflowComment, WorkflowCommentSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowComment",
                (id, start, next, end) => _workflowClient.GetComments(id, start, next, end));
            await SyncDownEntity<WorkflowPhoto, WorkflowPhotoSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowPhoto",
                (id, start, next, end) => _workflowClient.GetPhotos(id, start, next, end));
            await SyncDownEntity<WorkflowDocument, WorkflowDocumentSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowDocument",
                (id, start, next, end) => _workflowClient.GetDocuments(id, start, next, end));
            await SyncDownEntity<WorkflowFile, WorkflowFileSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowFile",
                (id, start, next, end) => _workflowClient.GetFiles(id, start, next, end));
            // Pins are only pulled when the WorkflowPins feature is on. Sync up applies the same
            // check.
            if (await _featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins))
            {
                await SyncDownEntity<WorkflowPin, WorkflowPinSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowPin",
                    (id, start, next, end) => _workflowClient.GetWorkflowPins(id, start, next, end));
            }
            await SyncDownEntity<WorkflowType, WorkflowTypeSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowType",
                (id, start, next, end) => _workflowClient.GetWorkflowTypes(id, start, next, end));
            await SyncDownEntity<WorkflowStatus, WorkflowStatusSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowStatus",
                (id, start, next, end) => _workflowClient.GetWorkflowStatuses(id, start, next, end));
            await SyncDownEntity<Workflow, WorkflowSync>(db, projectId, startRowVersion, result.Payload, "ProjectCustomWorkflow",
                (id, start, next, end) => _workflowClient.GetWorkflows(id, start, next, end));

            // Update sync info
            projectSync ??= new() { Id = Guid.NewGuid(), ProjectId = projectId, ProjectSyncType = ProjectSyncType.Workflow, };
            projectSync.RowVersion = result.Payload.EndRowVersion;
            await projectSyncRepo.InsertOrUpdate(projectSync);
        }


        /// <summary>
        /// Pulls only workflow types, from the same checkpoint, and does not advance the stored
        /// RowVersion, so the next full sync down fetches these types again.
        /// </summary>
        public async Task SyncDownWorkflowTypes(Guid projectId)
        {
            if (!_connectivityService.IsConnected || !await _deviceInfo.SupportsWorkflows(_featureService))
            {
                return;
            }

            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            // Get repositories
            var projectSyncRepo = await db.GetRepository<ProjectSync>();
            var projectRepo = await db.GetRepository<Project>();

            var project = await projectRepo.Get(p => p.Id == projectId);
            var licensedModules = await _projectService.GetLicensedModules(projectId, project.OrganizationId.GetValueOrDefault(), false);
            if (!licensedModules.OrganizationWorkflow)
            {
                return;
            }
            

            var projectSync = await projectSyncRepo.Get(x => x.ProjectId == projectId && x.ProjectSyncType == ProjectSyncType.Workflow);
            var startRowVersion = projectSync?.RowVersion;
            var result = await _workflowClient.GetSyncMetadata(projectId, startRowVersion);
           
            if (!result.IsSuccessful)
            {
                return;
            }

            await SyncDownEntity<WorkflowType, WorkflowTypeSync>(db, projectId, startRowVersion, result.Payload, "ProjectWorkflowType",
                (id, start, next, end) => _workflowClient.GetWorkflowTypes(id, start, next, end));
        }

        /// <summary>
        /// Pages through one entity type until the server reports completion. Each call sends the
        /// original start, the current cursor and the end version; for example, with start S and
        /// end E the calls are (S, S, E), then (S, N1, E) using the returned NextRowVersion, and so
        /// on.
        /// </summary>
        private async Task SyncDownEntity<T, T2>(IDatabaseConnection db, Guid projectId, byte[]? startRowVersion, 
            SyncMetadata syncData, string entityName, Func<Guid, byte[]?, byte[]?, byte[]?, Task<ServerResult<T2>>> syncFunction) where T : class, IKeyEntity, IDeletableEntity, new() where T2 : WorkflowEntitySync<T>
        {
            var entity = syncData.Entities.FirstOrDefault(e => e.Name == entityName);
            // The metadata count lets an unchanged entity be skipped. An entity missing from the
            // metadata does not match { Count: 0 } and is still fetched, and a forced full sync
            // always fetches.
            if (!syncData.ForceFullSync && entity is { Count: 0 })
            {
                return;
            }

            var repo = await db.GetRepository<T>();

            // result starts null, so the loop condition evaluates to false and the first page is
            // always requested.
            T2 result = null!;
            var next = startRowVersion;
            while (!(result?.Metadata.IsSyncCompleted ?? false))
            {
                var response = await syncFunction(projectId, startRowVersion, next, syncData.EndRowVersion);
                // A failed response throws here, which aborts the whole SyncDownInternal before
                // the checkpoint is saved.
                result = response.ThrowIfError();

                // Separate deleted entities from the synced down entities
                var deletedEntities = result.Entities.Where(e => e.IsDeleted).ToArray();
                var notDeletedEntities = result.Entities.Where(e => !e.IsDeleted).ToArray();

                // Rows the server marks deleted are removed from the local table by Id; the others
                // are upserted.
                await repo.DeleteAll(deletedEntities, e => e.Id);
                await repo.InsertOrUpdateAll(notDeletedEntities);

                // Deleted workflows also have their child rows purged, because those children are
                // stored in separate tables.
                if (typeof(T) == typeof(Workflow) && deletedEntities.Any())
                {
                    await CleanDeletedWorkflow(deletedEntities.Select(e => e.Id).ToArray());
                }
                next = result.Metadata.NextRowVersion;
            }
        }

        #region Sync Up
        /// <inheritdoc />
        public async Task SyncUp()
        {
            if (!_connectivityService.IsConnected || ! await _deviceInfo.SupportsWorkflows(_featureService))
            {
                return;
            }

            // Same sharing rule as SyncDown but with no key: any running sync up is reused.
            if (_currentSyncUp == null || _currentSyncUp.IsCompleted || _currentSyncUp.IsFaulted || _currentSyncUp.IsCanceled)
            {
                _currentSyncUp = SyncUpInternal();
            }

            await _currentSyncUp;
        }

        /// <summary>
        /// Workflow rows are pushed before their comments, photos, documents, files and pins.
        /// Assignees and disciplines go last through their own endpoints, driven by the separate
        /// dirty flags that Update sets.
        /// </summary>
        private async Task SyncUpInternal()
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Execute sync
            await SyncHelper.SyncUpEntity<Workflow>(db, (projectId, entities) => _workflowClient.Update(projectId, entities));
            await SyncHelper.SyncUpEntity<WorkflowComment>(db, (projectId, entities) => _workflowClient.UpdateComments(projectId, entities));
            await SyncHelper.SyncUpEntity<WorkflowPhoto>(db, (projectId, entities) => _workflowClient.UpdatePhotos(projectId, entities));
            await SyncHelper.SyncUpEntity<WorkflowDocument>(db, (projectId, entities) => _workflowClient.UpdateDocuments(projectId, entities));
            await SyncHelper.SyncUpEntity<WorkflowFile>(db, (projectId, entities) => _workflowClient.UpdateFiles(projectId, entities));
            if (await _featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins))
            {
                await SyncHelper.SyncUpEntity<WorkflowPin>(db, (projectId, entities) => _workflowClient.UpdateWorkflowPins(projectId, entities));
            }
            await SyncUpWorkflowAssignees(db, (projectId, entities) => _workflowClient.UpdateAssignees(projectId, entities));
            await SyncUpWorkflowDisciplines(db, (projectId, entities) => _workflowClient.UpdateDisciplines(projectId, entities));
        }

        /// <summary>
        /// Sends one request per project, holding each dirty workflow's assignee ids.
        /// </summary>
        private async Task SyncUpWorkflowAssignees(IDatabaseConnection db, Func<Guid, WorkflowAssignees[], Task<ServerResult<UpdateResult>>> syncFunction)
        {
            var repo = await db.GetRepository<Workflow>();
            var dirtyWorkflows = await repo.List(e => e.IsAssigneesDirty).ToArrayAsync();
            var groupedEntities = dirtyWorkflows.GroupBy(e => e.ProjectId);
            foreach (var group in groupedEntities)
            {
                var entities = group.ToArray();
                var wfAssignees = entities.Select(workflow => new WorkflowAssignees
                {
                    ProjectWorkflowId = workflow.Id,
                    ProjectUserIds = workflow.ProjectUserAssigneeIds
                }).ToArray();

                var result = await syncFunction(group.Key, wfAssignees);
                if (!result.IsSuccessful)
                {
                    // A failed project keeps its flags, so the next sync up retries it.
                    continue;
                }

                // Tell database it's synced up
                var ids = result.Payload.Ids;
                // Only workflows the server lists in Ids are cleared; the Do call clears each flag
                // while the array is built, then the rows are saved.
                entities = entities.Where(e => ids.Contains(e.Id)).Do(r => r.IsAssigneesDirty = false).ToArray();
                await repo.UpdateAll(entities);
            }
        }

        /// <summary>
        /// Same flow as SyncUpWorkflowAssignees, using IsDisciplineDirty and DisciplineIds.
        /// </summary>
        private async Task SyncUpWorkflowDisciplines(IDatabaseConnection db, Func<Guid, WorkflowDisciplines[], Task<ServerResult<UpdateResult>>> syncFunction)
        {
            var repo = await db.GetRepository<Workflow>();
            var workflows = await repo.List(e => e.IsDisciplineDirty).ToArrayAsync();
            var groupedEntities = workflows.GroupBy(e => e.ProjectId);
            foreach (var group in groupedEntities)
            {
                var entities = group.ToArray();
                var wfDisciplines = entities.Select(workflow => new WorkflowDisciplines
                {
                    ProjectWorkflowId = workflow.Id,
                    DisciplineIds = workflow.DisciplineIds
                }).ToArray();

                var result = await syncFunction(group.Key, wfDisciplines);
                if (!result.IsSuccessful)
                {
                    continue;
                }

                // Tell database it's synced up
                var ids = result.Payload.Ids;
                entities = entities.Where(e => ids.Contains(e.Id)).Do(r => r.IsDisciplineDirty = false).ToArray();
                await repo.UpdateAll(entities);
            }
        }
        #endregion Sync Up

        #region Data Management
        /// <inheritdoc />
        public async Task DeleteStructure(Account account)
        {
            // Uses the given account's database rather than the signed-in one and drops only the
            // WorkflowType table.
            var db = await _databaseService.GetUserDatabase(account);

            var repo = await db.GetRepository<WorkflowType>();
            await repo.Drop(true);
        }

        /// <inheritdoc />
        public async Task DeleteNonDirtyItems()
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Workflow
            var repo = await db.GetRepository<Workflow>();
            // Removes synced rows across all projects for each workflow table except WorkflowType,
            // then drops the filter tables.
            await repo.DeleteSyncedItems();

            // WorkflowStatus
            var workflowStatuses = await db.GetRepository<WorkflowStatus>();
            await workflowStatuses.DeleteSyncedItems();

            // WorkflowPriority
            var workflowPriorities = await db.GetRepository<WorkflowPriority>();
            await workflowPriorities.DeleteSyncedItems();

            // WorkflowComment
            var commentRepo = await db.GetRepository<WorkflowComment>();
            await commentRepo.DeleteSyncedItems();

            // WorkflowPhoto
            var photoRepo = await db.GetRepository<WorkflowPhoto>();
            await photoRepo.DeleteSyncedItems();

            // WorkflowDocument
            var documentRepo = await db.GetRepository<WorkflowDocument>();
            await documentRepo.DeleteSyncedItems();

            // WorkflowHistory
            var historyRepo = await db.GetRepository<WorkflowHistory>();
            await historyRepo.DeleteSyncedItems();

            // WorkflowFile
            var fileRepo = await db.GetRepository<WorkflowFile>();
            await fileRepo.DeleteSyncedItems();

            // WorkflowPin
            var pinRepo = await db.GetRepository<WorkflowPin>();
            await pinRepo.DeleteSyncedItems();

            // WorkflowFilters
            await DeleteWorkflowFilters();

        }

        /// <inheritdoc />
        private async Task DeleteNonDirtyItems(Guid projectId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Workflow
            var repo = await db.GetRepository<Workflow>();
            // Project-scoped variant used by a forced full sync. Workflow types and filters are
            // not touched here.
            await repo.DeleteSyncedItems(projectId);

            // WorkflowStatus
            var workflowStatuses = await db.GetRepository<WorkflowStatus>();
            await workflowStatuses.DeleteSyncedItems(projectId);

            // WorkflowPriority
            var workflowPriorities = await db.GetRepository<WorkflowPriority>();
            await workflowPriorities.DeleteSyncedItems(projectId);

            // WorkflowComment
            var commentRepo = await db.GetRepository<WorkflowComment>();
            await commentRepo.DeleteSyncedItems(projectId);

            // WorkflowPhoto
            var photoRepo = await db.GetRepository<WorkflowPhoto>();
            await photoRepo.DeleteSyncedItems(projectId);

            // WorkflowDocument
            var documentRepo = await db.GetRepository<WorkflowDocument>();
            await documentRepo.DeleteSyncedItems(projectId);

            // WorkflowHistory
            var historyRepo = await db.GetRepository<WorkflowHistory>();
            await historyRepo.DeleteSyncedItems(projectId);

            // WorkflowFile
            var fileRepo = await db.GetRepository<WorkflowFile>();
            await fileRepo.DeleteSyncedItems(projectId);

            // WorkflowPins
            var pinRepo = await db.GetRepository<WorkflowPin>();
            await pinRepo.DeleteSyncedItems(projectId);
        }

        public async Task DeleteWorkflowFilters()
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // WorkflowFilterFields
            var workflowFilterFieldsRepo = await db.GetRepository<WorkflowFilterField>();
            // Both filter tables are dropped outright, whatever their contents.
            await workflowFilterFieldsRepo.Drop(true);

            // WorkflowFilterValues
            var workflowFilterValuesRepo = await db.GetRepository<WorkflowFilterValue>();
            await workflowFilterValuesRepo.Drop(true);
        }


        /// <inheritdoc />
        public async Task CleanDeletedProjects(IEnumerable<Guid> projectIds)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            // Unlike DeleteNonDirtyItems, this also removes workflow types of the listed projects.
            var repo = await db.GetRepository<Workflow>();
            await repo.DeleteProjectRelatedItems(projectIds);

            // WorkflowStatus
            var workflowStatuses = await db.GetRepository<WorkflowStatus>();
            await workflowStatuses.DeleteProjectRelatedItems(projectIds);

            // WorkflowPriority
            var workflowPriorities = await db.GetRepository<WorkflowPriority>();
            await workflowPriorities.DeleteProjectRelatedItems(projectIds);

            // WorkflowType
            var workflowTypes = await db.GetRepository<WorkflowType>();
            await workflowTypes.DeleteProjectRelatedItems(projectIds);

            // WorkflowComment
            var commentRepo = await db.GetRepository<WorkflowComment>();
            await commentRepo.DeleteProjectRelatedItems(projectIds);

            // WorkflowPhoto
            var photoRepo = await db.GetRepository<WorkflowPhoto>();
            await photoRepo.DeleteProjectRelatedItems(projectIds);

            // WorkflowDocument
            var documentRepo = await db.GetRepository<WorkflowDocument>();
            await documentRepo.DeleteProjectRelatedItems(projectIds);

            // WorkflowHistory
            var historyRepo = await db.GetRepository<WorkflowHistory>();
            await historyRepo.DeleteProjectRelatedItems(projectIds);

            // WorkflowFile
            var fileRepo = await db.GetRepository<WorkflowFile>();
            await fileRepo.DeleteProjectRelatedItems(projectIds);

            // WorkflowPin
            var pinRepo = await db.GetRepository<WorkflowPin>();
            await pinRepo.DeleteProjectRelatedItems(projectIds);
        }

        /// <inheritdoc />
        private async Task CleanDeletedWorkflow(Guid[] workflowIds)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // WorkflowStatus
            var workflowStatuses = await db.GetRepository<WorkflowStatus>();
            await workflowStatuses.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowPriority
            var workflowPriorities = await db.GetRepository<WorkflowPriority>();
            await workflowPriorities.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowComment
            var commentRepo = await db.GetRepository<WorkflowComment>();
            await commentRepo.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowPhoto
            var photoRepo = await db.GetRepository<WorkflowPhoto>();
            await photoRepo.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowDocument
            var documentRepo = await db.GetRepository<WorkflowDocument>();
            await documentRepo.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowHistory
            var historyRepo = await db.GetRepository<WorkflowHistory>();
            await historyRepo.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowFile
            var fileRepo = await db.GetRepository<WorkflowFile>();
            await fileRepo.DeleteWorkflowRelatedItems(workflowIds);

            // WorkflowPin
            var pinRepo = await db.GetRepository<WorkflowPin>();
            await pinRepo.DeleteWorkflowRelatedItems(workflowIds);
        }
        #endregion Data Management

        #region Helpers
        private async Task<bool> HasDirtyChildren(IDatabaseConnection db, Guid workflowId)
        {
            // Get repositories
            var statusRepo = await db.GetRepository<WorkflowStatus>();
            // True when at least one WorkflowStatus row carries this WorkflowId and is still
            // dirty.
            var hasDirtyChildWorkflow = await statusRepo.AsQueryable().CountAsync(w => w.WorkflowId == workflowId && w.IsDirty) > 0;

            // Return results
            return hasDirtyChildWorkflow;
        }
        #endregion Helpers
    }
}
