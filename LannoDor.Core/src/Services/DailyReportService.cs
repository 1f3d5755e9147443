/*
 * Local-first store for daily reports, their sections and the project-level workforce, equipment
 * and activity lists. Edits stamp modification fields, set IsDirty and upsert into the user's
 * database. They then push a value into _shouldSyncUpOnSaveSubject, which InitSync turns into a
 * background upload when the value is true. Methods taking an optional connection push true only
 * when they opened their own, so compound operations such as Create, Approve and CreatePhotos
 * decide themselves whether one upload follows. Weather and exports call the server client
 * directly, and report additions and removals are published through two observables.
 */
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Shared;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Client.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using Document = LannoDor.Client.Entities.Document;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.Services
{
    public partial class DailyReportService : IDailyReportService
    {
        #region Private fields

        /// <summary>
        /// Client for the server's daily report endpoints, used directly by weather, export and
        /// sync calls.
        /// </summary>
        private readonly IDailyReportClient _client;
        private readonly IAccountService _accountService;
        private readonly IProjectService _projectService;
        private readonly IDatabaseService _databaseService;
        private readonly IConnectivityService _connectivityService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IFeatureService _featureService;

        /// <summary>
        /// Save signal. A true value starts a background SyncUp through the InitSync subscription,
        /// while false values are filtered out there.
        /// </summary>
        private readonly ISubject<bool> _shouldSyncUpOnSaveSubject = new Subject<bool>();
        /// <summary>
        /// Emits each report built by Create, after its optional copied rows are saved.
        /// </summary>
        private readonly ISubject<DailyReport> _dailyReportAdded = new Subject<DailyReport>();
        /// <summary>
        /// Emits the id of each report soft-deleted through Delete.
        /// </summary>
        private readonly ISubject<Guid> _dailyReportRemoved = new Subject<Guid>();

        /// <summary>
        /// Section flags sent unchanged with both PDF and XLS export requests; editing this set
        /// changes both exports.
        /// </summary>
        private UserSettingsFeatureFlags ExportReportSections => UserSettingsFeatureFlags.ExportReportSectionPhotos | UserSettingsFeatureFlags.ExportReportSectionDeliveries |
                                        UserSettingsFeatureFlags.ExportReportSectionVisitors | UserSettingsFeatureFlags.ExportReportSectionHealthSafety |
                                        UserSettingsFeatureFlags.ExportReportSectionObservations | UserSettingsFeatureFlags.ExportReportSectionIssuesObservations |
                                        UserSettingsFeatureFlags.ExportReportSectionEquipment | UserSettingsFeatureFlags.ExportReportSectionWorkforce |
                                        UserSettingsFeatureFlags.ExportReportSectionWeather;

        /// <summary>
        /// Same value for every project; GetAvailableSections ignores its argument and returns
        /// this.
        /// </summary>
        private DailyReportSection AvailableSections => DailyReportSection.All;

        #endregion

        #region Constructor

        /// <summary>
        /// InitSync is called after all dependencies are assigned, because the uploads it triggers
        /// use the connectivity, device, feature, database and account services.
        /// </summary>
        public DailyReportService(IDailyReportClient client,
            IAccountService accountService,
            IProjectService projectService,
            IDatabaseService databaseService,
            IConnectivityService connectivityService,
            IDeviceInfo deviceInfo,
            IFeatureService featureService)
        {
            _client = client;
            _accountService = accountService;
            _projectService = projectService;
            _databaseService = databaseService;
            _connectivityService = connectivityService;
            _deviceInfo = deviceInfo;
            _featureService = featureService;
            InitSync();
        }

        #endregion

        /// <summary>
        /// Reads all non-deleted reports of a project and, with one query per section table, all
        /// their non-deleted section rows. It then attaches the rows in memory by DailyReportId.
        /// Project-level lists are not attached.
        /// </summary>
        public async Task<DailyReport[]> GetDailyReports(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReport>();
            var weatherRepo = await db.GetRepository<DailyReportWeather>();
            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            var observationRepo = await db.GetRepository<DailyReportObservation>();
            var healthSafetyRepo = await db.GetRepository<DailyReportHealthSafety>();
            var visitorsRepo = await db.GetRepository<DailyReportVisitor>();
            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            var commentRepo = await db.GetRepository<DailyReportComment>();
            var photoRepo = await db.GetRepository<DailyReportPhoto>();
            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            var linkedDocumentsRepo = await db.GetRepository<DailyReportDocument>();

            var dailyReports = await repo.List(dr => dr.ProjectId == projectId && !dr.IsDeleted).ToArrayAsync();
            var weathers = await weatherRepo.List(w => w.ProjectId == projectId && !w.IsDeleted).ToArrayAsync();
            var workforces = await workforceRepo.List(w => w.ProjectId == projectId && !w.IsDeleted).ToArrayAsync();
            var observations = await observationRepo.List(o => o.ProjectId == projectId && !o.IsDeleted).ToArrayAsync();
            var healthSafety = await healthSafetyRepo.List(o => o.ProjectId == projectId && !o.IsDeleted).ToArrayAsync();
            var visitors = await visitorsRepo.List(v => v.ProjectId == projectId && !v.IsDeleted).ToArrayAsync();
            var deliveries = await deliveryRepo.List(d => d.ProjectId == projectId && !d.IsDeleted).ToArrayAsync();
            var comments = await commentRepo.List(c => c.ProjectId == projectId && !c.IsDeleted).ToArrayAsync();
            var photos = await photoRepo.List(p => p.ProjectId == projectId && !p.IsDeleted).ToArrayAsync();
            var equipment = await equipmentRepo.List(e => e.ProjectId == projectId && !e.IsDeleted).ToArrayAsync();
            var documents = await linkedDocumentsRepo.List(d => d.ProjectId == projectId && !d.IsDeleted).ToArrayAsync();

            // Each report scans every section array, so work grows with reports times rows. For
            // example, 30 reports and 200 workforce rows mean 6,000 comparisons for workforce
            // alone. Weather takes the first match, so at most one is attached per report.
            foreach (var dailyReport in dailyReports)
            {
                dailyReport.Weather = weathers.FirstOrDefault(w => w.DailyReportId == dailyReport.Id);
                dailyReport.Workforces = workforces.Where(w => w.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Observations = observations.Where(w => w.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Comments = comments.Where(w => w.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Photos = photos.Where(p => p.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.HealthSafety = healthSafety.Where(h => h.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Visitors = visitors.Where(h => h.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Deliveries = deliveries.Where(h => h.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Equipment = equipment.Where(h => h.DailyReportId == dailyReport.Id).ToArray();
                dailyReport.Documents = documents.Where(h => h.DailyReportId == dailyReport.Id).ToArray();                
            }
            return dailyReports;
        }

        /// <summary>
        /// Builds and saves a new open report for the current account, optionally copying workforce
        /// and equipment rows from another report. Every write here passes the same connection and
        /// timestamp, so none of them emits true on the save signal and Create does not start an
        /// upload itself.
        /// </summary>
        public async Task<DailyReport> Create(Guid projectId, DateTimeOffset date, ProjectUser reporter, ProjectUser reviewer, Guid? copyFrom)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var now = DateTimeOffset.Now;

            var dailyReport = new DailyReport
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DateReport = date,
                DateCreated = now,
                UserCreatedId = _accountService.Account.Id,
                UserCreated = _accountService.Account.ToUser(),
                IsPublished = true
            };

            // Reporter and reviewer are optional. Without them, Submit, Commit, Approve and Reject
            // fail when their check reads the missing user.
            if (reporter != null)
            {
                dailyReport.ProjectUserReporterId = reporter.Id;
                dailyReport.ProjectUserReporter = reporter;
            }

            if (reviewer != null)
            {
                dailyReport.ProjectUserReviewerId = reviewer.Id;
                dailyReport.ProjectUserReviewer = reviewer;
            }

            // The report row is saved before any copied rows are created for it. Update also sets
            // IsDirty and the modification fields.
            await Update(dailyReport, now, db);

            // Only non-deleted workforce and equipment rows are copied, each as a new row with a
            // new id that keeps its project lookup id, activity, number, hours and notes. Example:
            // a source report with two workforce rows yields two new rows, since each call gets a
            // one-element id array. Other sections are not copied.
            if (copyFrom != null)
            {
                var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
                var workforces = await workforceRepo.List(w => w.DailyReportId == copyFrom.Value && !w.IsDeleted).ToArrayAsync();
                dailyReport.Workforces = await workforces
                    .SelectManyAsync(w => CreateWorkforces(dailyReport.ProjectId, dailyReport.Id, new [] { w.ProjectWorkforceId }, w.ProjectActivityId, w.Number, w.Hours, w.Notes, now, db))
                    .ToArrayAsync();
                
                var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
                var equipment = await equipmentRepo.List(e => e.DailyReportId == copyFrom.Value && !e.IsDeleted).ToArrayAsync();
                dailyReport.Equipment = await equipment
                    .SelectManyAsync(e => CreateEquipment(dailyReport.ProjectId, dailyReport.Id, new [] { e.ProjectEquipmentId }, e.ProjectActivityId, e.Number, e.Hours, e.Notes, now, db))
                    .ToArrayAsync();
            }

            // Subscribers get the event only after every write above has completed.
            _dailyReportAdded.OnNext(dailyReport);
            
            return dailyReport;
        }

        /// <summary>
        /// Stamps modification fields from the current account, marks the report dirty and upserts
        /// it. Passing a connection makes it emit false, leaving the upload to the caller; Approve,
        /// for example, passes its db and emits true itself once its comment is written.
        /// </summary>
        public async Task Update(DailyReport dailyReport, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;

            dailyReport.DateModified = now;
            dailyReport.UserModifiedId = _accountService.Account.Id;
            dailyReport.UserModified = _accountService.Account.ToUser();
            dailyReport.IsDirty = true;

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReport>();
            await repo.InsertOrUpdate(dailyReport);

            // Example: Delete calls Update with no connection, so true is emitted and an upload
            // starts after the soft delete is saved.
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public IObservable<DailyReport> ObserveDailyReportAdded() => _dailyReportAdded;

        public IObservable<Guid> ObserveDailyReportRemoved() => _dailyReportRemoved;

        /// <summary>
        /// Soft delete: the row stays with IsDeleted set, which GetDailyReports filters out and
        /// SyncUp sends to the server. The removal event fires only after the save.
        /// </summary>
        public async Task Delete(DailyReport dailyReport)
        {
            dailyReport.IsDeleted = true;
            await Update(dailyReport);
            _dailyReportRemoved.OnNext(dailyReport.Id);
        }

        /// <summary>
        /// Marks the report completed only after ValidateIsReporter passes; a failed check throws
        /// before anything is written.
        /// </summary>
        public async Task Submit(DailyReport dailyReport)
        {
            ValidateIsReporter(dailyReport);

            dailyReport.DateCompleted = DateTimeOffset.Now;
            await Update(dailyReport);
        }

        /// <summary>
        /// Performs the same check and writes as Submit.
        /// </summary>
        public async Task Commit(DailyReport dailyReport)
        {
            ValidateIsReporter(dailyReport);

            dailyReport.DateCompleted = DateTimeOffset.Now;
            await Update(dailyReport);
        }

        /// <summary>
        /// Requires the current account to be the reviewer, and the check throws before any write
        /// even though the connection is already opened. The report is stamped reviewed and an
        /// optional Approved comment is stored with silent set. The closing true then starts one
        /// upload for both rows.
        /// </summary>
        public async Task<DailyReportComment> Approve(DailyReport dailyReport, string comment)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var now = DateTimeOffset.Now;

            ValidateIsReviewer(dailyReport);

            dailyReport.DateReviewed = now;
            await Update(dailyReport, now, db);
            
            // An empty or null comment produces no comment row, and the method then returns null.
            var approvalComment = !string.IsNullOrEmpty(comment) ? await CreateComment(dailyReport.ProjectId, dailyReport.Id, comment, ProjectCommentBadge.Approved, now, db, true) : null;
            _shouldSyncUpOnSaveSubject.OnNext(true);
            return approvalComment;
        }

        /// <summary>
        /// Sends the report back to open. Completion and review stamps are cleared, and the comment
        /// text is kept in RejectionNote even when empty. A Rejected comment row is created only
        /// for non-empty text, then one upload is triggered.
        /// </summary>
        public async Task<DailyReportComment> Reject(DailyReport dailyReport, string comment)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var now = DateTimeOffset.Now;

            ValidateIsReviewer(dailyReport);
            
            dailyReport.DateCompleted = null;
            dailyReport.DateReviewed = null;
            dailyReport.RejectionNote = comment;

            await Update(dailyReport, now, db);
            
            var rejectionComment = !string.IsNullOrEmpty(comment) ? await CreateComment(dailyReport.ProjectId, dailyReport.Id, comment, ProjectCommentBadge.Rejected, now, db, true) : null;
            _shouldSyncUpOnSaveSubject.OnNext(true);
            return rejectionComment;
        }
        
        /// <summary>
        /// Fetches the report's weather from the server and caches it locally. It needs the network
        /// and returns null when the weather cannot be obtained.
        /// </summary>
        public async Task<DailyReportWeather> GetWeather(DailyReport dailyReport)
        {
            var result = await _client.GetWeather(dailyReport.ProjectId, dailyReport.Id);

            if (!result.IsSuccessful)
            {
                // After a failed weather call, the report itself is looked up. If it exists, or
                // the lookup failed with anything other than 404, the server is asked to create
                // the weather. Example: a report made offline and not yet uploaded returns 404, so
                // it is sent with Create and the weather is read again.
                var dailyReportResult = await _client.Get(dailyReport.ProjectId, dailyReport.Id);
                if (dailyReportResult.IsSuccessful || dailyReportResult.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    result = await _client.CreateWeather(dailyReport.ProjectId, dailyReport.Id);
                }
                else
                {
                    // Daily report is not created yet, create it
                    dailyReportResult = await _client.Create(dailyReport);
                    if (!dailyReportResult.IsSuccessful)
                    {
                        // Couldn't create daily report for some reason, give up
                        return null;
                    }

                    result = await _client.GetWeather(dailyReport.ProjectId, dailyReport.Id);
                }
            }
            
            // Covers a failed create or re-read from either branch above.
            if(!result.IsSuccessful)
            {
                return null;
            }

            var weather = result.Payload;
            // The weather is cached without IsDirty or a save signal, and SyncUpInternal has no
            // weather pass.
            await InsertOrUpdateWeather(weather);
            return weather;
        }

        /// <summary>
        /// Asks the server to refresh one weather record and replaces the local copy. On failure it
        /// returns null and leaves the local copy as it was.
        /// </summary>
        public async Task<DailyReportWeather> UpdateWeather(Guid projectId, Guid dailyReportId, Guid id)
        {
            var result = await _client.UpdateWeather(projectId, dailyReportId, id);
            if(!result.IsSuccessful)
            {
                return null;
            }

            var weather = result.Payload;
            await InsertOrUpdateWeather(weather);
            return weather;
        }

        /// <summary>
        /// Stores the server's weather as received.
        /// </summary>
        private async Task InsertOrUpdateWeather(DailyReportWeather weather)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportWeather>();
            await repo.InsertOrUpdate(weather);
        }

        /// <summary>
        /// Creates one workforce row per project workforce id, all sharing activity, number, hours,
        /// notes and timestamp; an empty id array yields an empty result. With no connection
        /// passed, both UpdateWorkforces and this method emit true, so SyncUp is called twice.
        /// </summary>
        public async Task<DailyReportWorkforce[]> CreateWorkforces(Guid projectId, Guid dailyReportId, Guid[] projectWorkforceIds, Guid? projectActivityId, double number, double hours, string notes, DateTimeOffset? createdOn = null, IDatabaseConnection database = null)
        {
            var workforces = new List<DailyReportWorkforce>();
            var now = createdOn ?? DateTimeOffset.Now;

            foreach (var projectWorkforceId in projectWorkforceIds)
            {
                workforces.Add(new DailyReportWorkforce
                {
                    Id = Guid.NewGuid(),
                    ProjectId = projectId,
                    DailyReportId = dailyReportId,
                    UserCreatedId = _accountService.Account.Id,
                    DateCreated = now,
                    ProjectWorkforceId = projectWorkforceId,
                    ProjectActivityId = projectActivityId,
                    Number = number,
                    Hours = hours,
                    Notes = notes,
                    IsPublished = true
                });
            }

            var items = workforces.ToArray();
            await UpdateWorkforces(items, now, database);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return items;
        }

        /// <summary>
        /// Single-row shortcut. No connection is passed, so the save starts an upload.
        /// </summary>
        public async Task UpdateWorkforce(DailyReportWorkforce workforce) => await UpdateWorkforces(new[] { workforce });

        /// <summary>
        /// Stamps every row with one timestamp and the current account, marks them dirty and
        /// upserts them in one call. Passing a connection makes it emit false instead of true.
        /// </summary>
        public async Task UpdateWorkforces(DailyReportWorkforce[] workforces, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;
            foreach (var workforce in workforces)
            {
                workforce.DateModified = now;
                workforce.UserModifiedId = _accountService.Account.Id;
                workforce.IsDirty = true;
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportWorkforce>();
            await repo.InsertOrUpdateAll(workforces.Safe());

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Soft delete that goes through the normal update, so the deleted row is marked dirty like
        /// any other edit.
        /// </summary>
        public async Task DeleteWorkforce(DailyReportWorkforce workforce)
        {
            workforce.IsDeleted = true;
            await UpdateWorkforce(workforce);
        }

        /// <summary>
        /// Equipment counterpart of CreateWorkforces: one row per project equipment id with shared
        /// values, and two true signals when no connection is passed.
        /// </summary>
        public async Task<DailyReportEquipment[]> CreateEquipment(Guid projectId, Guid dailyReportId, Guid[] projectEquipmentIds, Guid? projectActivityId, double number, double hours, string notes, DateTimeOffset? createdOn = null, IDatabaseConnection database = null)
        {
            var equipment = new List<DailyReportEquipment>();
            var now = createdOn ?? DateTimeOffset.Now;

            foreach (var projectEquipmentId in projectEquipmentIds)
            {
                equipment.Add(new DailyReportEquipment
                {
                    Id = Guid.NewGuid(),
                    ProjectId = projectId,
                    DailyReportId = dailyReportId,
                    UserCreatedId = _accountService.Account.Id,
                    DateCreated = now,
                    ProjectEquipmentId = projectEquipmentId,
                    ProjectActivityId = projectActivityId,
                    Number = number,
                    Hours = hours,
                    Notes = notes,
                    IsPublished = true
                });
            }

            var items = equipment.ToArray();
            await UpdateEquipments(items, now, database);

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return items;
        }

        public async Task UpdateEquipment(DailyReportEquipment equipment) => await UpdateEquipments(new[] { equipment });

        /// <summary>
        /// Same stamping and upsert as UpdateWorkforces, for equipment rows.
        /// </summary>
        public async Task UpdateEquipments(DailyReportEquipment[] equipment, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;
            foreach (var item in equipment)
            {
                item.DateModified = now;
                item.UserModifiedId = _accountService.Account.Id;
                item.IsDirty = true;
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportEquipment>();
            await repo.InsertOrUpdateAll(equipment.Safe());

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task DeleteEquipment(DailyReportEquipment equipment)
        {
            equipment.IsDeleted = true;
            await UpdateEquipment(equipment);
        }

        /// <summary>
        /// Creates one photo per image result on a single connection, so the per-photo saves emit
        /// false and the final true starts one upload. The shared timestamp only sets DateModified;
        /// each photo's DateCreated is read from the clock inside CreatePhoto.
        /// </summary>
        public async Task<DailyReportPhoto[]> CreatePhotos(Guid projectId, Guid dailyReportId, ImageResult[] imageResults)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var now = DateTimeOffset.Now;

            var photos = (await imageResults
                .SelectAsync(p => CreatePhoto(projectId, dailyReportId, p, now, db))).Safe().ToArray();

            _shouldSyncUpOnSaveSubject.OnNext(true);
            return photos;
        }

        /// <summary>
        /// The photo takes its Id and ProjectPhotoId from the image result, along with its name and
        /// taken time; the extension is fixed to ".jpg".
        /// </summary>
        public async Task<DailyReportPhoto> CreatePhoto(Guid projectId, Guid dailyReportId, ImageResult imageResult, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var currentUserId = _accountService.Account.Id;
            var photo = new DailyReportPhoto
            {
                Id = imageResult.Id,
                ProjectPhotoId = imageResult.Id,
                ProjectId = projectId,
                DailyReportId = dailyReportId,
                UserCreatedId = currentUserId,
                UserUploadedId = currentUserId,
                DateCreated = DateTimeOffset.Now,
                TakenOn = imageResult.TakenOn,
                Name = imageResult.OriginalFileName,
                Extension = ".jpg",
                IsPublished = true
            };

            await UpdatePhoto(photo, modifiedOn, database);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return photo;
        }

        /// <summary>
        /// Stamps, marks dirty and upserts a photo; a passed connection makes it emit false.
        /// </summary>
        public async Task UpdatePhoto(DailyReportPhoto photo, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            photo.DateModified = modifiedOn ?? DateTimeOffset.Now;
            photo.UserModifiedId = _accountService.Account.Id;
            photo.IsDirty = true;

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportPhoto>();
            await repo.InsertOrUpdate(photo);

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Soft delete through UpdatePhoto, which emits true since no connection is passed.
        /// </summary>
        public async Task DeletePhoto(DailyReportPhoto photo)
        {
            photo.IsDeleted = true;
            await UpdatePhoto(photo);
        }

        /// <summary>
        /// Observation rows always open their own connection and emit true on save, so each create
        /// or edit starts an upload.
        /// </summary>
        public async Task<DailyReportObservation> CreateObservation(Guid projectId, Guid dailyReportId, string title, string notes)
        {
            var now = DateTimeOffset.Now;
            var observation = new DailyReportObservation
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DailyReportId = dailyReportId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = now,
                Title = title,
                Notes = notes,
                IsPublished = true,
                IsDirty = true
            };

            await UpdateObservation(observation, now);
            return observation;
        }

        public async Task UpdateObservation(DailyReportObservation observation, DateTimeOffset? modifiedOn = null)
        {
            observation.DateModified = modifiedOn ?? DateTimeOffset.Now;
            observation.UserModifiedId = _accountService.Account.Id;
            observation.IsDirty = true;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportObservation>();
            await repo.InsertOrUpdate(observation);

            _shouldSyncUpOnSaveSubject.OnNext(true);
        }

        public async Task DeleteObservation(DailyReportObservation observation)
        {
            observation.IsDeleted = true;
            await UpdateObservation(observation);
        }
        
        /// <summary>
        /// Same pattern as observations: its own connection and a true signal on every save.
        /// </summary>
        public async Task<DailyReportHealthSafety> CreateHealthSafety(Guid projectId, Guid dailyReportId, string title, string notes)
        {
            var now = DateTimeOffset.Now;
            var healthSafety = new DailyReportHealthSafety
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DailyReportId = dailyReportId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = now,
                Title = title,
                Notes = notes,
                IsPublished = true,
                IsDirty = true
            };

            await UpdateHealthSafety(healthSafety, now);
            return healthSafety;
        }

        public async Task UpdateHealthSafety(DailyReportHealthSafety healthSafety, DateTimeOffset? modifiedOn = null)
        {
            healthSafety.DateModified = modifiedOn ?? DateTimeOffset.Now;
            healthSafety.UserModifiedId = _accountService.Account.Id;
            healthSafety.IsDirty = true;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportHealthSafety>();
            await repo.InsertOrUpdate(healthSafety);

            _shouldSyncUpOnSaveSubject.OnNext(true);
        }

        public async Task DeleteHealthSafety(DailyReportHealthSafety healthSafety)
        {
            healthSafety.IsDeleted = true;
            await UpdateHealthSafety(healthSafety);
        }

        /// <summary>
        /// Delivery rows follow the observation pattern; IsDirty is left to UpdateDelivery, which
        /// sets it before saving.
        /// </summary>
        public async Task<DailyReportDelivery> CreateDelivery(Guid projectId, Guid dailyReportId, string from, DateTimeOffset? time, string trackingNumber, string content, string notes)
        {
            var now = DateTimeOffset.Now;
            var delivery = new DailyReportDelivery
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DailyReportId = dailyReportId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = now,
                From = from,
                Time = time,
                TrackingNumber = trackingNumber,
                Content = content,
                Notes = notes,
                IsPublished = true
            };

            await UpdateDelivery(delivery, now);
            return delivery;
        }

        public async Task UpdateDelivery(DailyReportDelivery delivery, DateTimeOffset? modifiedOn = null)
        {
            delivery.DateModified = modifiedOn ?? DateTimeOffset.Now;
            delivery.UserModifiedId = _accountService.Account.Id;
            delivery.IsDirty = true;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportDelivery>();
            await repo.InsertOrUpdate(delivery);

            _shouldSyncUpOnSaveSubject.OnNext(true);
        }

        public async Task DeleteDelivery(DailyReportDelivery delivery)
        {
            delivery.IsDeleted = true;
            await UpdateDelivery(delivery);
        }

        /// <summary>
        /// Builds a comment authored by the current account's project user, found through the
        /// project service. Approve and Reject pass silent as true.
        /// </summary>
        public async Task<DailyReportComment> CreateComment(Guid projectId, Guid dailyReportId, string content, ProjectCommentBadge badge, DateTimeOffset? createdOn = null, IDatabaseConnection database = null, bool silent = false)
        {
            var now = createdOn ?? DateTimeOffset.Now;
            // The author id stored is the user-project relation id, not the account id used for
            // UserCreatedId.
            var author = await _projectService.GetUser(projectId, _accountService.Account.Id);
            var comment = new DailyReportComment
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                DailyReportId = dailyReportId,
                UserCreatedId = _accountService.Account.Id,
                DateCreated = now,
                ProjectUserAuthorId = author.UserProjectRelationId,
                ProjectUserAuthor = author.ToProjectUser(),
                Content = content,
                Badge = badge,
                Silent = silent,
                IsPublished = true,
                IsDirty = true
            };
            
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportComment>();
            await repo.InsertOrUpdate(comment);

            // Emits false when a connection is passed, as Approve and Reject do before sending
            // their own true.
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return comment;
        }

        /// <summary>
        /// Returns the fixed AvailableSections as a completed task; projectId is not used.
        /// </summary>
        public Task<DailyReportSection> GetAvailableSections(Guid projectId)
        {
            return Task.FromResult(AvailableSections);
        }

        /// <summary>
        /// The server generates the export with ExportReportSections, and only success or failure
        /// is returned to the caller.
        /// </summary>
        public async Task<bool> GeneratePdfExport(Guid projectId, Guid dailyReportId)
        {
            var result = await _client.GeneratePdfExport(projectId, dailyReportId, ExportReportSections);
            return result.IsSuccessful;
        }

        public async Task<bool> GenerateXlsExport(Guid projectId, Guid dailyReportId)
        {
            var result = await _client.GenerateXlsExport(projectId, dailyReportId, ExportReportSections);
            return result.IsSuccessful;
        }

        /// <summary>
        /// Compares the reporter's UserId with the account id. A report with no ProjectUserReporter
        /// fails here with NullReferenceException rather than InvalidOperationException.
        /// </summary>
        private void ValidateIsReporter(DailyReport dailyReport)
        {
            if (dailyReport.ProjectUserReporter.UserId != _accountService.Account.Id)
            {
                throw new InvalidOperationException("Only the reporter can submit the daily report");
            }
        }

        /// <summary>
        /// Same check against ProjectUserReviewer, used by Approve and Reject.
        /// </summary>
        private void ValidateIsReviewer(DailyReport dailyReport)
        {
            if (dailyReport.ProjectUserReviewer.UserId != _accountService.Account.Id)
            {
                throw new InvalidOperationException("Only the reviewer can approve/reject the daily report");
            }
        }

        /// <summary>
        /// Non-deleted project workforce entries, read from the local database only.
        /// </summary>
        public async Task<ProjectWorkforce[]> GetProjectWorkforces(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectWorkforce>();
            return await repo.List(w => w.ProjectId == projectId && !w.IsDeleted).ToArrayAsync();
        }

        /// <summary>
        /// Sets the created and modified fields and IsDirty itself, because UpdateProjectWorkforce
        /// only assigns LastUsedDate before saving.
        /// </summary>
        public async Task<ProjectWorkforce> CreateProjectWorkforce(Guid projectId, string name)
        {
            var now = DateTimeOffset.Now;
            var userId = _accountService.Account.Id;

            var projectWorkforce = new ProjectWorkforce
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                Name = name,

                DateCreated = now,
                DateModified = now,
                UserCreatedId = userId,
                UserModifiedId = userId,

                IsPublished = true,
                IsDirty = true
            };

            await UpdateProjectWorkforce(projectWorkforce);
            return projectWorkforce;
        }

        /// <summary>
        /// Overwrites LastUsedDate with the argument, so calling without it sets null. It does not
        /// mark the row dirty or emit a save signal, so no upload follows.
        /// </summary>
        public async Task UpdateProjectWorkforce(ProjectWorkforce projectWorkforce, DateTimeOffset? lastUsedDate = null)
        {
            projectWorkforce.LastUsedDate = lastUsedDate;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectWorkforce>();
            await repo.InsertOrUpdate(projectWorkforce);
        }

        public async Task<ProjectEquipment[]> GetProjectEquipment(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectEquipment>();
            return await repo.List(e => e.ProjectId == projectId && !e.IsDeleted).ToArrayAsync();
        }

        /// <summary>
        /// Equipment counterpart of CreateProjectWorkforce. The stamps are set here because
        /// UpdateProjectEquipment only assigns LastUsedDate.
        /// </summary>
        public async Task<ProjectEquipment> CreateProjectEquipment(Guid projectId, string name)
        {
            var now = DateTimeOffset.Now;
            var userId = _accountService.Account.Id;

            var projectEquipment = new ProjectEquipment
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                Name = name,

                DateCreated = now,
                DateModified = now,
                UserCreatedId = userId,
                UserModifiedId = userId,

                IsPublished = true,
                IsDirty = true
            };

            await UpdateProjectEquipment(projectEquipment);
            return projectEquipment;
        }

        /// <summary>
        /// Equipment counterpart: replaces LastUsedDate and saves with no dirty flag or save
        /// signal.
        /// </summary>
        public async Task UpdateProjectEquipment(ProjectEquipment projectEquipment, DateTimeOffset? lastUsedDate = null)
        {
            projectEquipment.LastUsedDate = lastUsedDate;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectEquipment>();
            await repo.InsertOrUpdate(projectEquipment);
        }

        public async Task<ProjectActivity[]> GetProjectActivities(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectActivity>();
            // Non-deleted activities of the project, read from the local database.
            return await repo.List(a => a.ProjectId == projectId && !a.IsDeleted).ToArrayAsync();
        }

        public async Task<ProjectActivity> CreateProjectActivity(Guid projectId, string name)
        {
            var now = DateTimeOffset.Now;
            var userId = _accountService.Account.Id;

            var projectActivity = new ProjectActivity
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                Name = name,

                DateCreated = now,
                DateModified = now,
                UserCreatedId = userId,
                UserModifiedId = userId,

                IsPublished = true,
                IsDirty = true
            };

            await UpdateProjectActivity(projectActivity);
            return projectActivity;
        }

        /// <summary>
        /// Like the other project-list updates, but it emits false, which the InitSync filter
        /// drops, so this save starts no upload either.
        /// </summary>
        public async Task UpdateProjectActivity(ProjectActivity projectActivity, DateTimeOffset? lastUsedDate = null)
        {
            projectActivity.LastUsedDate = lastUsedDate;

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<ProjectActivity>();
            await repo.InsertOrUpdate(projectActivity);

            _shouldSyncUpOnSaveSubject.OnNext(false);
        }

        /// <summary>
        /// Creates one visitor per name, all sharing arrival, departure, notes and timestamp. Like
        /// CreateWorkforces, it emits two true signals when no connection is passed.
        /// </summary>
        public async Task<DailyReportVisitor[]> CreateVisitors(Guid projectId, Guid dailyReportId, string[] visitorNames, DateTimeOffset? arrival, DateTimeOffset? departure, string notes, DateTimeOffset? createdOn = null, IDatabaseConnection database = null)
        {
            var visitors = new List<DailyReportVisitor>();
            var now = createdOn ?? DateTimeOffset.Now;

            foreach (var name in visitorNames)
            {
                visitors.Add(new DailyReportVisitor
                {
                    Id = Guid.NewGuid(),
                    ProjectId = projectId,
                    DailyReportId = dailyReportId,
                    UserCreatedId = _accountService.Account.Id,
                    Name = name,
                    DateCreated = now,
                    Arrival = arrival,
                    Departure = departure,
                    Notes = notes,
                    IsPublished = true
                });
            }

            var items = visitors.ToArray();
            await UpdateVisitors(items, now, database);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return items;
        }

        public async Task UpdateVisitor(DailyReportVisitor visitor) => await UpdateVisitors(new[] { visitor });

        /// <summary>
        /// Stamps, marks dirty and upserts visitor rows together.
        /// </summary>
        public async Task UpdateVisitors(DailyReportVisitor[] visitors, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;
            foreach (var visitor in visitors)
            {
                visitor.DateModified = now;
                visitor.UserModifiedId = _accountService.Account.Id;
                visitor.IsDirty = true;
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportVisitor>();
            await repo.InsertOrUpdateAll(visitors.Safe());

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task DeleteVisitor(DailyReportVisitor visitor)
        {
            visitor.IsDeleted = true;
            await UpdateVisitor(visitor);
        }

        /// <summary>
        /// Links existing project documents to a report. Before the rows are built, each Document
        /// gets its DownloadStatus from a local DownloadedItem of type Document with the same id,
        /// or None when there is no such item.
        /// </summary>
        public async Task<DailyReportDocument[]> LinkDocuments(Guid dailyReportId, Document[] selectedDocuments, IDatabaseConnection database = null)
        {
            // An empty selection returns an empty array before touching the database, and no save
            // signal is sent.
            if (selectedDocuments.None()) return [];
            
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var downloadedItemsRepo = await db.GetRepository<DownloadedItem>();
            
            // Deferred id sequence used by the query's Contains filter.
            var selectedDocumentIds = selectedDocuments.Select(sd => sd.Id);
            var downloadedDocuments = await downloadedItemsRepo.AsQueryable()
                .Where(d => selectedDocumentIds.Contains(d.Id) && d.Type == ItemType.Document)
                .ToListAsync();
            
            foreach (var doc in selectedDocuments)
            {
                doc.DownloadStatus = downloadedDocuments.Safe().FirstOrDefault(dd => dd.Id == doc.Id)?.Status ?? DownloadStatus.None;
            }

            var items = selectedDocuments.Select(selectedDocument =>
            {
                // Project and parent folder come from the selected document, not from an argument.
                // IsViewable is taken from IsViewerSupported, and the Document object is kept in
                // LinkedDocument.
                var linkedDocument = new DailyReportDocument()
                {
                    Id = Guid.NewGuid(),
                    ProjectId = selectedDocument.ProjectId,
                    ParentFolderId = selectedDocument.ParentFolderId,
                    DailyReportId = dailyReportId,
                    ProjectDocumentId = selectedDocument.Id,
                    UserCreatedId = _accountService.Account.Id,
                    DateCreated = DateTimeOffset.Now,
                    IsPublished = true,
                    IsViewable = selectedDocument.IsViewerSupported(),
                    LinkedDocument = selectedDocument
                };
                return linkedDocument;
            }).ToArray();
            
            // The connection is passed to UpsertLinkedDocuments as given, so the signal it emits
            // matches the one sent next.
            await UpsertLinkedDocuments(items, DateTimeOffset.Now, database);
            
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
            return items;
        }

        /// <summary>
        /// Single-row update with no connection, so it starts an upload; DeleteLinkedDocument uses
        /// it for soft deletes.
        /// </summary>
        public async Task UpdateDocument(DailyReportDocument linkedDocument) => await UpsertLinkedDocuments([linkedDocument]);
        
        /// <summary>
        /// Stamps, marks dirty and upserts linked document rows.
        /// </summary>
        private async Task UpsertLinkedDocuments(DailyReportDocument[] linkedDocuments, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null)
        {
            var now = modifiedOn ?? DateTimeOffset.Now;
            foreach (var linkedDocument in linkedDocuments)
            {
                linkedDocument.DateModified = now;
                linkedDocument.UserModifiedId = _accountService.Account.Id;
                linkedDocument.IsDirty = true;
            }

            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReportDocument>();
            await repo.InsertOrUpdateAll(linkedDocuments.Safe());

            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }
        
        public async Task DeleteLinkedDocument(DailyReportDocument linkedDocument)
        {
            linkedDocument.IsDeleted = true;
            await UpdateDocument(linkedDocument);
        }

        /// <summary>
        /// Reports whether any row for this report is dirty in eight section tables; the first
        /// report pass of SyncUpInternal uses it. Comments and weather are not among the tables
        /// checked.
        /// </summary>
        private async Task<bool> HasDirtyChildren(IDatabaseConnection db, Guid dailyReportId)
        {
            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            var observationRepo = await db.GetRepository<DailyReportObservation>();
            var healthSafetyRepo = await db.GetRepository<DailyReportHealthSafety>();
            var visitorsRepo = await db.GetRepository<DailyReportVisitor>();
            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            var photoRepo = await db.GetRepository<DailyReportPhoto>();
            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            var docRepo = await db.GetRepository<DailyReportDocument>();

            // The || chain stops at the first table with a dirty row. For example, a dirty
            // workforce row gives the answer after one count query, while a clean report runs all
            // eight.
            var isAnyDirty = await workforceRepo.AsQueryable().CountAsync(w => w.DailyReportId == dailyReportId && w.IsDirty) > 0
                             || await observationRepo.AsQueryable().CountAsync(o => o.DailyReportId == dailyReportId && o.IsDirty) > 0
                             || await healthSafetyRepo.AsQueryable().CountAsync(s => s.DailyReportId == dailyReportId && s.IsDirty) > 0
                             || await visitorsRepo.AsQueryable().CountAsync(v => v.DailyReportId == dailyReportId && v.IsDirty) > 0
                             || await deliveryRepo.AsQueryable().CountAsync(d => d.DailyReportId == dailyReportId && d.IsDirty) > 0
                             || await photoRepo.AsQueryable().CountAsync(p => p.DailyReportId == dailyReportId && p.IsDirty) > 0
                             || await equipmentRepo.AsQueryable().CountAsync(e => e.DailyReportId == dailyReportId && e.IsDirty) > 0
                             || await docRepo.AsQueryable().CountAsync(e => e.DailyReportId == dailyReportId && e.IsDirty) > 0;

            return isAnyDirty;
        }
    }
}
