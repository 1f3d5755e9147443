/*
 * Reads and writes workflow data in the signed-in account's local database. It lists workflows
 * with their statuses, priorities, type, comments, photos, linked documents, files and folded
 * history, and it creates, updates and soft-deletes those records. Each persisting method stamps
 * modification fields and sets IsDirty, then pushes a bool into _shouldSyncUpOnSaveSubject. True,
 * meaning no caller-supplied connection, starts an automatic sync up; false leaves syncing to the
 * caller. Create also announces new workflows on _workflowAdded, and the export methods hand off
 * to the workflow client and report only success.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using MvvmCross;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Shared;
using Document = LannoDor.Client.Entities.Document;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.History;
using System.Collections.Generic;
using System.Reactive.Subjects;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Helpers;
using Newtonsoft.Json;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Messages;
using LannoDor.Client.Entities.Workflow.Filter;
using IRepositoryExtensions = LannoDor.Core.Extensions.IRepositoryExtensions;
using LannoDor.Client.Entities.Workflow.Sync;

namespace LannoDor.Core.Services
{
    public partial class WorkflowService : IWorkflowService
    {
        private readonly IWorkflowClient _workflowClient;
        private readonly IAccountService _accountService;
        private readonly IProjectService _projectService;
        private readonly IDatabaseService _databaseService;
        private readonly IConnectivityService _connectivityService;
        private readonly IFeatureService _featureService;
        private readonly IDeviceInfo _deviceInfo;
        /// <summary>
        /// _currentSyncDown and _currentSyncUp hold the running sync tasks so that SyncDown and
        /// SyncUp can hand concurrent callers the task already in flight instead of starting
        /// another.
        /// </summary>
        private Task _currentSyncDown;
        private Task _currentSyncUp;
        /// <summary>
        /// Carries one bool per local save: true asks InitSync's subscriber to start SyncUp, and
        /// false (a caller-owned connection) is filtered out there.
        /// </summary>
        private readonly ISubject<bool> _shouldSyncUpOnSaveSubject = new Subject<bool>();
        /// <summary>
        /// Emits each workflow after Create has saved it; exposed through ObserveWorkflowAdded.
        /// </summary>
        private readonly ISubject<Workflow> _workflowAdded = new Subject<Workflow>();
        private readonly ISubject<Guid> _workflowRemoved = new Subject<Guid>();
        /// <summary>
        /// Resolved from the IoC container only on first use, which happens when a pin is created.
        /// </summary>
        private readonly Lazy<IAnalyticsService> _analyticsService =
            new Lazy<IAnalyticsService>(() => Mvx.IoCProvider.Resolve<IAnalyticsService>());
        private readonly IMvxMessenger _messenger;


        /// <summary>
        /// InitSync must run here, before any save can emit, because a plain Subject does not
        /// replay values to a later subscriber.
        /// </summary>
        public WorkflowService(IWorkflowClient workflowClient, 
            IAccountService accountService,
            IProjectService projectService,
            IDatabaseService databaseService,
            IConnectivityService connectivityService,
            IFeatureService featureService,
            IDeviceInfo deviceInfo, 
            IMvxMessenger messenger)
        {
            // Resolve dependencies
            _workflowClient = workflowClient;
            _accountService = accountService;
            _projectService = projectService;
            _databaseService = databaseService;
            _connectivityService = connectivityService;
            _featureService = featureService;
            _deviceInfo = deviceInfo;
            _messenger = messenger;

            // Initialize sync
            InitSync();
        }

        public async Task<Workflow[]> GetWorkflows(Guid projectId)
        {
            return await GetWorkflowsInternal(projectId);
        }

        public async Task<Workflow[]> GetWorkflowsByType(Guid projectId, Guid workflowTypeId)
        {
            return await GetWorkflowsInternal(projectId, workflowTypeId);
        }

        /// <summary>
        /// Loads every matching row for the project in bulk, one query per table, then stitches
        /// children onto workflows in memory rather than querying per workflow.
        /// </summary>
        private async Task<Workflow[]> GetWorkflowsInternal(Guid projectId, Guid? workflowTypeId = null)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var repo = await db.GetRepository<Workflow>();
            var statusRepo = await db.GetRepository<WorkflowStatus>();
            var prioritiesRepo = await db.GetRepository<WorkflowPriority>();
            var typesRepo = await db.GetRepository<WorkflowType>();
            var commentRepo = await db.GetRepository<WorkflowComment>();
            var photoRepo = await db.GetRepository<WorkflowPhoto>();
            var documentsRepo = await db.GetRepository<WorkflowDocument>();
            var historyRepo = await db.GetRepository<WorkflowHistory>();
            var filesRepo = await db.GetRepository<WorkflowFile>();

            // Get data
            var workflows = workflowTypeId.HasValue
                ? await repo.List(workflow => 
                        workflow.ProjectId == projectId 
                        && !workflow.IsDeleted 
                        && workflow.ProjectWorkflowTypeId == workflowTypeId.Value)
                    .ToArrayAsync()
                : await repo.List(workflow => workflow.ProjectId == projectId && !workflow.IsDeleted)
                    .ToArrayAsync();

            // Related items
            var workflowStatuses = workflowTypeId.HasValue
                ? await statusRepo.List(w => w.ProjectId == projectId && w.ProjectWorkflowTypeId == workflowTypeId.Value).ToArrayAsync()
                : await statusRepo.List(w => w.ProjectId == projectId).ToArrayAsync();

            var workflowPriorities = workflowTypeId.HasValue
                ? await prioritiesRepo.List(w => w.ProjectId == projectId && w.ProjectWorkflowTypeId == workflowTypeId.Value).ToArrayAsync()
                : await prioritiesRepo.List(w => w.ProjectId == projectId).ToArrayAsync();

            // With a type id this returns at most the matching type; deleted types are still
            // loaded here and are skipped when stitched below.
            var workflowTypes = workflowTypeId.HasValue
                ? await typesRepo.List(w => w.ProjectId == projectId && w.Id == workflowTypeId.Value)
                : await typesRepo.List(w => w.ProjectId == projectId);

            // Child rows are loaded for the whole project even when a type filter is set; the
            // per-workflow match below discards the rest.
            var comments = await commentRepo.List(c => c.ProjectId == projectId && !c.IsDeleted).ToArrayAsync();
            var photos = await photoRepo.List(p => p.ProjectId == projectId && !p.IsDeleted).ToArrayAsync();
            var documents = await documentsRepo.List(d => d.ProjectId == projectId && !d.IsDeleted).ToArrayAsync();
            var history = await historyRepo.List(h => h.ProjectId == projectId && !h.IsDeleted).ToArrayAsync();
            var files = await filesRepo.List(p => p.ProjectId == projectId && !p.IsDeleted).ToArrayAsync();
           

            // Stitch categories with items
            foreach (var workflow in workflows)
            {
                // Statuses and priorities belong to a workflow type, so each workflow receives
                // those of its own ProjectWorkflowTypeId.
                workflow.Statuses = workflowStatuses.Safe().Where(status => status.ProjectWorkflowTypeId == workflow.ProjectWorkflowTypeId).ToArray();
                workflow.Priorities = workflowPriorities.Safe().Where(status => status.ProjectWorkflowTypeId == workflow.ProjectWorkflowTypeId).ToArray();
                // A deleted or missing type leaves WorkflowType null, which removes the workflow
                // from the result at the final filter.
                workflow.WorkflowType = workflowTypes.Safe().FirstOrDefault(type => !type.IsDeleted && type.Id == workflow.ProjectWorkflowTypeId);

                workflow.Comments = comments.Where(c => c.WorkflowId == workflow.Id).ToArray(); 
                workflow.Photos = photos.Where(p => p.WorkflowId == workflow.Id).ToArray();
                workflow.Documents = documents.Where(d => d.WorkflowId == workflow.Id).ToArray();
                // Raw history rows for this workflow are folded into fewer entries by
                // GetAggregatedHistory before being attached.
                workflow.History = GetAggregatedHistory(history.Where(d => d.WorkflowId == workflow.Id).ToArray()); 
                workflow.Files = files.Where(p => p.WorkflowId == workflow.Id).ToArray(); 
            }

            // Only return valid workflows 
            return workflows.Where(w => w.WorkflowType != null).ToArray();
        }

        public async Task<WorkflowStatus[]> GetStatuses(Guid projectId, Guid workflowTypeId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var statusRepo = await db.GetRepository<WorkflowStatus>();

            // Get data
            return await statusRepo.List(w => w.ProjectId == projectId && w.ProjectWorkflowTypeId == workflowTypeId).ToArrayAsync();
        }

        public async Task<WorkflowPriority[]> GetPriorities(Guid projectId, Guid workflowTypeId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var prioritiesRepo = await db.GetRepository<WorkflowPriority>();

            // Get data
            return await prioritiesRepo.List(w => w.ProjectId == projectId && w.ProjectWorkflowTypeId == workflowTypeId).ToArrayAsync();
        }

        /// <summary>
        /// Folds runs of small text edits into single entries. Items are sorted by Date, and a
        /// mergeable field joins the open group when ValidateMerge accepts it; otherwise the group
        /// is merged and closed. For example, three "Name" changes by one user on one entity at
        /// 10:00, 10:03 and 10:07 become one entry dated 10:07 carrying the last To value.
        /// </summary>
        public WorkflowHistory[] GetAggregatedHistory(WorkflowHistory[] history)
        {
            // Empty input returns at once, so the sort and the final flush never run on nothing.
            if (history.Length == 0)
            {
                return Array.Empty<WorkflowHistory>();
            }

            // Sorting first matters because ValidateMerge measures the five-minute gap against the
            // previous item in the group.
            var sortedHistory = history.OrderBy(h => h.Date).ToArray();

            var aggregatedHistory = new List<WorkflowHistory>();
            var tempHistory = new List<WorkflowHistory> { };

            foreach (var historyItem in sortedHistory)
            {
                // Items for fields outside FieldsToMerge are emitted straight away without closing
                // the open group, so that group is appended later, after this item.
                if (FieldsToMerge(historyItem))
                {
                    if (ValidateMerge(tempHistory, historyItem))
                    {
                        tempHistory.Add(historyItem);
                    }
                    else
                    {
                        // The group is never empty here, because ValidateMerge accepts any item
                        // when the group is empty, so Merge always has a first and a last item.
                        aggregatedHistory.Add(Merge(tempHistory));
                        tempHistory.Clear();

                        // An Edit action that breaks a group is emitted on its own; any other
                        // action starts the next group.
                        if(historyItem.ActionType == HistoryAction.Edit) 
                        {
                            aggregatedHistory.Add(historyItem);
                        }else
                        {
                            tempHistory.Add(historyItem);
                        }
                    }
                }
                else
                {
                    aggregatedHistory.Add(historyItem);
                }
            }

            // Flushes the group still open after the last item.
            if (tempHistory.Count > 0)
            {
                aggregatedHistory.Add(Merge(tempHistory));
            }

            return aggregatedHistory.ToArray();
        }

       

        /// <summary>
        /// Mutates and returns the first item of the group: it keeps that item's other fields and
        /// takes To and Date from the last item. The remaining items are dropped from the output.
        /// </summary>
        private static WorkflowHistory Merge(List<WorkflowHistory> history)
        {
            var last = history.Last();
            var first = history.First(); 

            first.To = last.To;
            first.Date = last.Date;

            return first;
        }

        private static bool FieldsToMerge(WorkflowHistory historyItem)
        {
            // Field names are matched exactly and case-sensitively against the stored strings;
            // adding a name here makes consecutive changes to that field fold together.
            return historyItem.Field switch
            {
                "Name" => true,
                "Description" => true,
                "Reference" => true,
                "Resolution" => true, 
                "MoreInformation" => true,
                "Photo Notes" => true,
                "Document Notes" => true,
                "Photo Name" => true, 
                "CostImpact" => true,
                "ScheduleImpact" => true,
                _ => false
            };
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, an empty group accepts any item. Otherwise the
        /// item needs the same linked entity, field and user as the group's last item, a non-Edit
        /// action, and a gap of at most five minutes. Because the gap is measured from the last
        /// item, a chain such as 10:00, 10:04, 10:08 folds even though it spans eight minutes.
        /// Every compared item needs a non-null User.
        /// </summary>
        private static bool ValidateMerge(List<WorkflowHistory> tempHistory, WorkflowHistory historyItem)
        {
            return tempHistory.Count == 0 || tempHistory.Last().LinkedEntityId == historyItem.LinkedEntityId && tempHistory.Last().Field == historyItem.Field
                                                                                                         && historyItem.ActionType != HistoryAction.Edit
                                                                                                         && tempHistory.Last().User.Id == historyItem.User.Id
                                                                                                         && (historyItem.Date - tempHistory.Last().Date).TotalMinutes <= 5;
        }


        /// <summary>
        /// Returns the stored row alone; unlike GetWorkflows, no statuses, comments or other
        /// children are attached.
        /// </summary>
        public async Task<Workflow> GetWorkflow(Guid workflowId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var repo = await db.GetRepository<Workflow>();

            // Get data
            return await repo.Get(workflowId);
        }

        /// <summary>
        /// Update receives this method's own connection, so it signals false and creating a
        /// workflow does not by itself start an automatic sync up. Subscribers to
        /// ObserveWorkflowAdded hear about it only after the row is saved.
        /// </summary>
        public async Task<Workflow> Create(Guid projectId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var now = DateTimeOffset.Now;
            var workflow = new Workflow
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DateCreated = now,
                UserCreatedId = _accountService.Account.Id,
                UserCreated = _accountService.Account.ToUser(), 
                IsPublished = true
            };

            await Update(workflow, now, db);
            _workflowAdded.OnNext(workflow);

            // Return new form
            return workflow;
        }

        /// <summary>
        /// Mutates the passed workflow in place before saving it.
        /// </summary>
        public async Task Update(Workflow workflow, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null)
        {
            workflow.DateModified = modifiedOn ?? DateTimeOffset.Now;
            workflow.UserModifiedId = _accountService.Account.Id;
            workflow.UserModified = _accountService.Account.ToUser();
            workflow.IsDirty = true;

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<Workflow>();
            // The stored copy is read before the upsert so that assignee and discipline changes
            // can be detected. A workflow not yet stored never gets these flags set here.
            var savedWorkflow = await repo.Find(workflow.Id); 
            // The flags set here select rows for SyncUpWorkflowAssignees and
            // SyncUpWorkflowDisciplines, which clear them once the server confirms; this method
            // only ever sets them.
            if(savedWorkflow != null && savedWorkflow.ProjectUserAssigneeIds != workflow.ProjectUserAssigneeIds)
            {
                workflow.IsAssigneesDirty = true;
            }

            if(savedWorkflow != null && savedWorkflow.DisciplineIds != workflow.DisciplineIds)
            {
                workflow.IsDisciplineDirty = true;
            }
            await repo.InsertOrUpdate(workflow);

            // A caller that passes its own connection is batching writes and receives no automatic
            // sync up.
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public IObservable<Workflow> ObserveWorkflowAdded()
        {
            return _workflowAdded;
        }

        public IObservable<Guid> ObserveWorkflowRemoved()
        {
            return _workflowRemoved;
        }

        public async Task<WorkflowType[]> GetTypes(Guid projectId)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            // Get repositories
            var typesRepo = await db.GetRepository<WorkflowType>();

            // Get data
            return await typesRepo.List(w => w.ProjectId == projectId && w.Type != ProjectWorkflowHardType.Undefined).ToArrayAsync();
        }

        /// <summary>
        /// Expects _projectService.GetUser to return a project user for the current account,
        /// because its relation id and ProjectUser are read without a null check.
        /// </summary>
        public async Task<WorkflowComment> CreateComment(Guid projectId, Guid workflowId, string content,
            ProjectCommentBadge badge, DateTimeOffset? createdOn = null, IDatabaseConnection? database = null,
            bool silent = false)
        {
            // Seed data
            var now = createdOn ?? DateTimeOffset.Now;

            // Get the current project user.
            var author = await _projectService.GetUser(projectId, _accountService.Account.Id);
            var comment = new WorkflowComment
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                WorkflowId = workflowId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = now,
                ProjectUserAuthorId = author.UserProjectRelationId,
                ProjectUserAuthor = author.ToProjectUser(),
                Content = content,
                Badge = badge,
                Silent = silent,
                IsPublished = true,
                IsDirty = true,
            };

            // Save comment
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<WorkflowComment>();
            await repo.InsertOrUpdate(comment);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);

            return comment;
        }

        /// <summary>
        /// Returns a fixed set of sections regardless of project or workflow.
        /// </summary>
        public async Task<WorkflowSection> GetAvailableSections()
        {
            return WorkflowSection.Details | WorkflowSection.People | WorkflowSection.Logistics | WorkflowSection.Files | WorkflowSection.Photos | WorkflowSection.History | WorkflowSection.Comments;
        }

        /// <summary>
        /// Only the success flag of the server call is surfaced; any payload is dropped.
        /// </summary>
        public async Task<bool> GeneratePdfExport(Guid projectId, Guid workflowId)
        {
            var result = await _workflowClient.GeneratePdfExport(projectId, workflowId);
            return result.IsSuccessful;
        }

        public async Task<bool> GenerateXlsExport(Guid projectId, Guid workflowTypeId, WorkflowListFilters workflowFilters)
        {
            var result = await _workflowClient.GenerateXlsExport(projectId, workflowTypeId, workflowFilters);
            return result.IsSuccessful;
        }

        #region Photos
        
        /// <summary>
        /// All photos share one timestamp and connection. Each CreatePhoto call receives db and so
        /// signals false, which leaves the single true signal after the batch to start one sync up.
        /// </summary>
        public async Task<WorkflowPhoto[]> CreatePhotos(Guid projectId, Guid workflowId, ImageResult[] imageResults)
        {
            // Connect to database
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var now = DateTimeOffset.Now;
            var photos = (await imageResults
                .SelectAsync(p => CreatePhoto(projectId, workflowId, p, now, db)))
                .Safe()
                .ToArray();
            _shouldSyncUpOnSaveSubject.OnNext(true);
            return photos;
        }

        /// <summary>
        /// The image result's Id becomes both the row Id and ProjectPhotoId, and Extension is
        /// always ".jpg". DateCreated is the current time even when modifiedOn is given.
        /// </summary>
        public async Task<WorkflowPhoto> CreatePhoto(Guid projectId, Guid workflowId, ImageResult imageResult, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null)
        {
            var currentUserId = _accountService.Account.Id;

            var photo = new WorkflowPhoto
            {
                Id = imageResult.Id, 
                ProjectPhotoId = imageResult.Id,
                ProjectId = projectId,
                WorkflowId = workflowId,
                UserCreatedId = currentUserId,
                UserUploadedId = currentUserId,
                DateCreated = DateTimeOffset.Now,
                TakenOn = imageResult.TakenOn,
                Name = imageResult.OriginalFileName,
                Extension = ".jpg",
                IsPublished = true
            };

            await UpdatePhoto(photo, modifiedOn, database);
            // With no connection passed, both UpdatePhoto and this line emit true, so the subject
            // receives two sync-up signals for one photo.
            _shouldSyncUpOnSaveSubject.OnNext(database == null);

            return photo;
        }

        public async Task UpdatePhoto(WorkflowPhoto photo, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null)
        {
            photo.DateModified = modifiedOn ?? DateTimeOffset.Now;
            photo.UserModifiedId = _accountService.Account.Id;
            photo.IsDirty = true;

            // Save photo
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<WorkflowPhoto>();
            await repo.InsertOrUpdate(photo);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Soft delete: the row stays, flagged IsDeleted and IsDirty, and the listing queries above
        /// skip it.
        /// </summary>
        public async Task DeletePhoto(WorkflowPhoto photo)
        {
            photo.IsDeleted = true;
            await UpdatePhoto(photo);
        }
        #endregion Photos

        #region Documents
        public async Task<WorkflowDocument[]> LinkDocuments(Guid workflowId, Client.Entities.Document[] selectedDocuments, IDatabaseConnection database = null)
        {
            // An empty selection returns before any database work and raises no sync signal.
            if (selectedDocuments.None())
            {
                return Array.Empty<WorkflowDocument>();
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            // Bind download status
            var downloadedItemsRepo = await db.GetRepository<DownloadedItem>();

            // Only get downloaded documents that have been selected
            var selectedDocumentIds = selectedDocuments.Select(sd => sd.Id);
            // Only downloaded-item rows of type Document whose ids are in the selection are read.
            var downloadedDocuments = await downloadedItemsRepo.AsQueryable()
                .Where(d => selectedDocumentIds.Contains(d.Id)
                    && d.Type == ItemType.Document)
                .ToListAsync();

            foreach (var doc in selectedDocuments)
            {
                // Mutates the caller's Document objects; a document with no downloaded-item row is
                // marked NotDownloaded.
                doc.DownloadStatus =
                    downloadedDocuments.Safe().FirstOrDefault(dd => dd.Id == doc.Id)?.Status
                    ?? DownloadStatus.NotDownloaded;
            }

            // Create linked document records
            var items = selectedDocuments.Select(selectedDocument => new WorkflowDocument
            {
                Id = Guid.NewGuid(),
                DocumentId = selectedDocument.Id,
                ProjectId = selectedDocument.ProjectId,
                WorkflowId = workflowId,
                ParentFolderId = selectedDocument.ParentFolderId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = DateTimeOffset.Now,
                IsPublished = true,
                IsViewable = selectedDocument.IsViewerSupported(),
                LinkedDocument = selectedDocument
            }).ToArray();

            // Passes the caller's database, not db. When that is null, the upsert opens its own
            // connection and signals true, and the next line signals true again.
            await UpsertLinkedDocuments(items, DateTimeOffset.Now, database);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return items;
        }

        public Task UpdateDocument(WorkflowDocument linkedDocument)
        {
            return UpsertLinkedDocuments(new[] { linkedDocument });
        }

        /// <summary>
        /// Every document in the batch gets the same DateModified and is written in one
        /// InsertOrUpdateAll call.
        /// </summary>
        private async Task UpsertLinkedDocuments(WorkflowDocument[] linkedDocuments, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;
            foreach (var linkedDocument in linkedDocuments)
            {
                linkedDocument.DateModified = now;
                linkedDocument.UserModifiedId = _accountService.Account.Id;
                linkedDocument.IsDirty = true;
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<WorkflowDocument>();
            await repo.InsertOrUpdateAll(linkedDocuments.Safe());
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Soft delete through UpdateDocument, which uses no caller connection and therefore
        /// signals a sync up.
        /// </summary>
        public async Task DeleteLinkedDocument(WorkflowDocument linkedDocument)
        {
            linkedDocument.IsDeleted = true;
            await UpdateDocument(linkedDocument);
        }
        #endregion Documents

        #region Files
        /// <inheritdoc />
        public async Task<WorkflowFile[]> AttachFiles(Guid projectId, Guid workflowId, WorkflowFile[] files, IDatabaseConnection? database = null)
        {
            // db is always non-null when passed to AttachFile, so each attach signals false and
            // attaching files raises no automatic sync up.
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var filesToAttach = (await files
                .SelectAsync(f => AttachFile(projectId, workflowId, f, db)))
                .Safe()
                .ToArray();
            return filesToAttach;
        }

        /// <inheritdoc />
        private async Task<WorkflowFile> AttachFile(Guid projectId, Guid workflowId, WorkflowFile file, IDatabaseConnection? database = null)
        {
            var currentUserId = _accountService.Account.Id;
            // A new record is built and only Id, Filename and Size are copied from the incoming
            // file; its other fields are not kept.
            var fileToAttach = new WorkflowFile
            {
                Id = file.Id,
                ProjectId = projectId,
                WorkflowId = workflowId,
                UserCreatedId = currentUserId,
                UserModifiedId = currentUserId,
                DateCreated = DateTimeOffset.Now,
                DateModified = DateTimeOffset.Now,
                Filename = file.Filename,
                Size = file.Size,
                IsPublished = true,
                IsDirty = true
            };

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<WorkflowFile>();
            await repo.InsertOrUpdate(fileToAttach);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return fileToAttach;
        }

        /// <inheritdoc />
        public async Task DeleteFiles(WorkflowFile[] files, IDatabaseConnection? database = null)
        {
            // DeleteFile receives the resolved connection and so signals false; a batch delete
            // through here raises no automatic sync up.
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            await files.DoAsync(f => DeleteFile(f, db));
        }

        /// <inheritdoc />
        public async Task DeleteFile(WorkflowFile file, IDatabaseConnection? database = null)
        {
            // Soft delete: the row is kept with IsDeleted and IsDirty set, and the listing query
            // skips it.
            file.IsDeleted = true;
            file.DateModified = DateTimeOffset.Now;
            file.UserModifiedId = _accountService.Account.Id;
            file.IsDirty = true;

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var repo = await db.GetRepository<WorkflowFile>();
            await repo.InsertOrUpdate(file);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }
        #endregion Files
    }
}
