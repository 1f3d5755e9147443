/*
 * Keeps a user's local daily report tables in step with the server in both directions. SyncDown
 * handles one project: it checks licensing, pushes local edits through SyncUp, and reads sync
 * metadata. It clears non-dirty rows when the server forces a full sync, pages every entity type
 * through SyncDownEntity, and finally saves the end row version in a ProjectSync row. SyncUp
 * pushes dirty rows type by type through SyncHelper, with an extra pass for daily reports whose
 * sections are still dirty. Each entry point keeps its running task in a field so overlapping
 * callers share one run, and the remaining methods purge local rows by project or by report.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.DailyReport.Sync;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class DailyReportService
    {
        /// <summary>
        /// Download in progress. SyncDown reuses it while it has not finished and was started for
        /// _currentSyncDownProjectId; otherwise it is replaced by a new run.
        /// </summary>
        private Task _currentSyncDown;
        /// <summary>
        /// Project of the download held in _currentSyncDown; a call for any other project starts a
        /// fresh download instead of awaiting this one.
        /// </summary>
        private Guid _currentSyncDownProjectId;
        /// <summary>
        /// Upload in progress. SyncUp takes no project id, so every caller, including the
        /// save-triggered ones from InitSync, shares this task until it ends.
        /// </summary>
        private Task _currentSyncUp;

        /// <summary>
        /// Called once from the constructor. Save methods push true when they opened their own
        /// database connection and false when a caller passed one in, so only the outermost save of
        /// a compound operation starts an upload. FireAndForget lets the save return without
        /// waiting for that upload.
        /// </summary>
        private void InitSync()
        {
            _shouldSyncUpOnSaveSubject.Where(shouldSync => shouldSync).Subscribe(_ => SyncUp().FireAndForget());
        }

        /// <summary>
        /// Skips quietly when offline or when the device lacks daily report support. A call made
        /// while a download for the same project is running awaits that download.
        /// </summary>
        public async Task SyncDown(Guid projectId)
        {
            // These checks run before the shared task is consulted, so a caller that is offline
            // returns at once even while an earlier download for the same project is still
            // running.
            if (!_connectivityService.IsConnected ||
                !await _deviceInfo.SupportsDailyReports(_featureService))
            {
                return;
            }

            // A new download starts when none exists, the previous one has ended in any state, or
            // a different project is asked for. Example: while project A downloads, a second call
            // for A awaits the same task. A call for B overwrites both fields, and A's download is
            // not cancelled; it keeps running without being held here.
            if (_currentSyncDown == null || _currentSyncDown.IsCompleted || _currentSyncDown.IsFaulted || _currentSyncDown.IsCanceled || _currentSyncDownProjectId != projectId)
            {
                _currentSyncDownProjectId = projectId;
                _currentSyncDown = SyncDownInternal(projectId);
            }

            // Any exception thrown inside SyncDownInternal surfaces here for every caller awaiting
            // the shared task.
            await _currentSyncDown;
        }

        /// <summary>
        /// Performs one project download in a fixed order. The stored row version only moves
        /// forward at the very end, after every entity type has been applied.
        /// </summary>
        private async Task SyncDownInternal(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            
            var projectSyncRepo = await db.GetRepository<ProjectSync>();
            var projectRepo = await db.GetRepository<Project>();
            // The project row must already be in the local database, since its OrganizationId is
            // read on the next line.
            var project = await projectRepo.Get(p => p.Id == projectId);
            var licensedModules = await _projectService.GetLicensedModules(projectId, project.OrganizationId.GetValueOrDefault(), false);

            // Projects without the daily report module stop here: no upload, no download and no
            // ProjectSync change.
            if (!licensedModules.OrganizationDailyReport)
            {
                return;
            }

            // Local edits are pushed before any server rows are written, since InsertOrUpdateAll
            // in SyncDownEntity replaces local rows with the server's copies.
            await SyncUp().Safe();

            // One ProjectSync row per project and sync type records where the last completed
            // download ended. On a first sync it is null and so is startRowVersion, meaning
            // download from the beginning.
            var projectSync = await projectSyncRepo.Get(p => p.ProjectId == projectId && p.ProjectSyncType == ProjectSyncType.DailyReports);

            var startRowVersion = projectSync?.RowVersion;
            // The metadata gives the range end (EndRowVersion), the per-entity change counts and
            // the ForceFullSync flag used by every SyncDownEntity call below.
            var result = await _client.GetSyncMetadata(projectId, startRowVersion);
            // A failed metadata call changes nothing locally, so the next SyncDown asks again from
            // the same stored row version.
            if (!result.IsSuccessful)
            {
                return;
            }


            // A forced full sync first removes local rows through DeleteNonDirtyItems and resets
            // the start to null, so each entity type is fetched again from the beginning.
            // ForceFullSync also disables the zero-count skip in SyncDownEntity.
            if (result.Payload.ForceFullSync)
            {
                await DeleteNonDirtyItems(projectId);
                startRowVersion = null;
            }

            // Project-level workforce, equipment and activity lists come first, then each report
            // section, then the reports themselves. Each name must equal the Name of an entry in
            // the metadata's Entities. An unmatched name yields a null entry, which never triggers
            // the zero-count skip, so that type is always downloaded.
            await SyncDownEntity<ProjectWorkforce, ProjectWorkforceSync>(db, projectId, startRowVersion, result.Payload,
                nameof(ProjectWorkforce), (id, start, next, end) => _client.GetProjectWorkforces(id, start, next, end));
            
            await SyncDownEntity<ProjectEquipment, ProjectEquipmentSync>(db, projectId, startRowVersion, result.Payload,
                nameof(ProjectEquipment), (id, start, next, end) => _client.GetProjectEquipment(id, start, next, end));
            
            await SyncDownEntity<ProjectActivity, ProjectActivitySync>(db, projectId, startRowVersion, result.Payload,
                nameof(ProjectActivity), (id, start, next, end) => _client.GetProjectActivities(id, start, next, end));

            await SyncDownEntity<DailyReportWeather, DailyReportWeatherSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyWeather", (id, start, next, end) => _client.GetWeathers(id, start, next, end));

            await SyncDownEntity<DailyReportWorkforce, DailyReportWorkforceSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyWorkforce", (id, start, next, end) => _client.GetWorkforces(id, start, next, end));

            await SyncDownEntity<DailyReportEquipment, DailyReportEquipmentSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyEquipment", (id, start, next, end) => _client.GetEquipment(id, start, next, end));

            await SyncDownEntity<DailyReportObservation, DailyReportObservationSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyObservation", (id, start, next, end) => _client.GetObservations(id, start, next, end));

            await SyncDownEntity<DailyReportHealthSafety, DailyReportHealthSafetySync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyHealthSafety", (id, start, next, end) => _client.GetHealthSafety(id, start, next, end));

            await SyncDownEntity<DailyReportVisitor, DailyReportVisitorSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyVisitor", (id, start, next, end) => _client.GetVisitors(id, start, next, end));

            await SyncDownEntity<DailyReportDelivery, DailyReportDeliverySync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyDelivery", (id, start, next, end) => _client.GetDeliveries(id, start, next, end));

            await SyncDownEntity<DailyReportPhoto, DailyReportPhotoSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyPhoto", (id, start, next, end) => _client.GetPhotos(id, start, next, end));

            await SyncDownEntity<DailyReportComment, DailyReportCommentSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyComment", (id, start, next, end) => _client.GetComments(id, start, next, end));
            
            await SyncDownEntity<DailyReportDocument, DailyReportDocumentSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyDocument", (id, start, next, end) => _client.GetDocuments(id, start, next, end));

            // Reports are applied last. A server-side report deletion makes SyncDownEntity call
            // CleanDeletedDailyReport, which also removes section rows for those reports that were
            // written earlier in this pass.
            await SyncDownEntity<DailyReport, DailyReportSync>(db, projectId, startRowVersion, result.Payload,
                "ProjectDailyReport", (id, start, next, end) => _client.GetDailyReports(id, start, next, end));

            // Reached only when every entity type finished without throwing; otherwise the old row
            // version stays and the same range is fetched next time. A first sync creates the
            // ProjectSync row here.
            projectSync ??= new ProjectSync { Id = Guid.NewGuid(), ProjectId = projectId, ProjectSyncType = ProjectSyncType.DailyReports };
            projectSync.RowVersion = result.Payload.EndRowVersion;
            await projectSyncRepo.InsertOrUpdate(projectSync);
        }

        /// <summary>
        /// Downloads one entity type page by page within the range from startRowVersion to
        /// syncData.EndRowVersion. Rows the server marks deleted are removed and the rest are
        /// upserted.
        /// </summary>
        private async Task SyncDownEntity<T, T2>(IDatabaseConnection db, Guid projectId, byte[] startRowVersion,
            SyncMetadata syncData, string entityName, Func<Guid, byte[], byte[], byte[], Task<ServerResult<T2>>> syncFunction)
            where T : class, IKeyEntity, IDeletableEntity, new()
            where T2 : DailyReportEntitySync<T>
        {
            var entitiesName = entityName;
            var entitySync = syncData.Entities.FirstOrDefault(e => e.Name == entitiesName);
            // Skips only when the sync is incremental and the metadata reports exactly zero
            // changes for this type. A missing entry makes entitySync?.Count null, which is not
            // equal to 0.
            if (!syncData.ForceFullSync && entitySync?.Count == 0)
            {
                return;
            }

            var repo = await db.GetRepository<T>();
            T2 currentSync = null;
            // Page cursor. It starts at the range start and moves to each page's NextRowVersion,
            // while the start and end arguments stay fixed for every request.
            byte[] currentStartRowVersion = startRowVersion;
            do
            {
                // Example with three pages: requests go out with the cursor at start, then n1,
                // then n2, and the loop ends once the third page reports IsSyncCompleted.
                var syncResult = await syncFunction(projectId, startRowVersion, currentStartRowVersion, syncData.EndRowVersion);
                currentSync = syncResult.ThrowIfError();

                // Within each page, deletions are applied before upserts, and only rows with
                // IsDeleted false are stored.
                var toDelete = currentSync.Entities.Where(e => e.IsDeleted).ToArray();
                var toSave = currentSync.Entities.Where(e => !e.IsDeleted).ToArray();

                await repo.DeleteAll(toDelete, e => e.Id);
                await repo.InsertOrUpdateAll(toSave);
                
                // Only the DailyReport type cascades. Ids of deleted reports are passed on so
                // their section rows are removed from the local tables as well.
                if (typeof(T) == typeof(DailyReport) && toDelete.Any())
                {
                    await CleanDeletedDailyReport(toDelete.Select(e => e.Id).ToArray());
                }

                // The loop repeats until the page metadata sets IsSyncCompleted; a null
                // currentSync counts as not completed.
                currentStartRowVersion = currentSync.Metadata.NextRowVersion;
            } while (!(currentSync?.Metadata.IsSyncCompleted ?? false));
        }



        /// <summary>
        /// Uses the same online and feature gating as SyncDown. A new upload starts only when no
        /// earlier one is still running; otherwise the caller awaits the running one, including any
        /// exception it ends with.
        /// </summary>
        public async Task SyncUp()
        {
            if (!_connectivityService.IsConnected ||
                !await _deviceInfo.SupportsDailyReports(_featureService))
            {
                return;
            }

            if (_currentSyncUp == null || _currentSyncUp.IsCompleted || _currentSyncUp.IsFaulted || _currentSyncUp.IsCanceled)
            {
                _currentSyncUp = SyncUpInternal();
            }

            await _currentSyncUp;
        }

        /// <summary>
        /// Pushes dirty rows in this order: project-level lists, then daily reports, then each
        /// report section, then daily reports once more.
        /// </summary>
        private async Task SyncUpInternal()
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            await SyncHelper.SyncUpEntity<ProjectWorkforce>(db, (projectId, entities) => _client.UpdateProjectWorkforces(projectId, entities));
            await SyncHelper.SyncUpEntity<ProjectEquipment>(db, (projectId, entities) => _client.UpdateProjectEquipment(projectId, entities));
            await SyncHelper.SyncUpEntity<ProjectActivity>(db, (projectId, entities) => _client.UpdateProjectActivities(projectId, entities));
            
            // First report pass. Reports that are completed or deleted while a section row is
            // still dirty go up as open and not deleted. Their ids are also removed from the
            // returned Ids.
            await SyncHelper.SyncUpEntity<DailyReport>(db, async (projectId, entities) =>
            {
                // Example: a report with DateCompleted set and one dirty photo is selected and
                // sent with DateCompleted and DateReviewed null. A completed report whose sections
                // are all clean is sent unchanged. The flags are cleared only on the objects
                // passed to this callback.
                var dirtyWithChildren = await entities.WhereAsync(async e => (e.DateCompleted != null || e.IsDeleted) && await HasDirtyChildren(db, e.Id)).ToArrayAsync();
                // Do not sync up completed daily report
                // Kind of a "patch" for conflict resolution server side but not extensive data lost
                foreach (var dailyReport in dirtyWithChildren)
                {
                    dailyReport.DateCompleted = null;
                    dailyReport.DateReviewed = null;
                    dailyReport.IsDeleted = false;
                }

                // All reports handed to the callback are sent, not only the adjusted ones.
                var result = await _client.Update(projectId, entities);
                if (result.IsSuccessful)
                {
                    // Prevent endless loop of syncing as daily reports will always have at least one child dirty
                    result.Payload.Ids = result.Payload.Ids.Except(dirtyWithChildren.Select(e => e.Id)).ToArray();
                }

                return result;
            });

            // Report sections go up after the first report pass and before the final one.
            await SyncHelper.SyncUpEntity<DailyReportWorkforce>(db, (projectId, entities) => _client.UpdateWorkforces(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportEquipment>(db, (projectId, entities) => _client.UpdateEquipment(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportObservation>(db, (projectId, entities) => _client.UpdateObservations(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportHealthSafety>(db, (projectId, entities) => _client.UpdateHealthSafety(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportVisitor>(db, (projectId, entities) => _client.UpdateVisitors(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportDelivery>(db, (projectId, entities) => _client.UpdateDeliveries(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportPhoto>(db, (projectId, entities) => _client.UpdatePhotos(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportComment>(db, (projectId, entities) => _client.UpdateComments(projectId, entities));
            await SyncHelper.SyncUpEntity<DailyReportDocument>(db, (projectId, entities) => _client.UpdateDocuments(projectId, entities));
            // The final report pass sends reports as the callback receives them, with no flag
            // adjustment, once the sections have been pushed.
            await SyncHelper.SyncUpEntity<DailyReport>(db, (projectId, entities) => _client.Update(projectId, entities));
        }

        /// <summary>
        /// Clears the local report, section and project-list rows for every project through
        /// DeleteSyncedItems, and empties the weather table with Drop.
        /// </summary>
        public async Task DeleteNonDirtyItems()
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReport>();
            await repo.DeleteSyncedItems();

            var weatherRepo = await db.GetRepository<DailyReportWeather>();
            await weatherRepo.Drop();

            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            await workforceRepo.DeleteSyncedItems();

            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            await equipmentRepo.DeleteSyncedItems();

            var observationRepo = await db.GetRepository<DailyReportObservation>();
            await observationRepo.DeleteSyncedItems();

            var healthSafeRepo = await db.GetRepository<DailyReportHealthSafety>();
            await healthSafeRepo.DeleteSyncedItems();

            var visitorsRepo = await db.GetRepository<DailyReportVisitor>();
            await visitorsRepo.DeleteSyncedItems();

            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            await deliveryRepo.DeleteSyncedItems();

            var commentRepo = await db.GetRepository<DailyReportComment>();
            await commentRepo.DeleteSyncedItems();
            
            var docRepo = await db.GetRepository<DailyReportDocument>();
            await docRepo.DeleteSyncedItems();
            
            var projectWorkforceRepo = await db.GetRepository<ProjectWorkforce>();
            await projectWorkforceRepo.DeleteSyncedItems();
            
            var projectEquipmentRepo = await db.GetRepository<ProjectEquipment>();
            await projectEquipmentRepo.DeleteSyncedItems();
            
            var projectActivityRepo = await db.GetRepository<ProjectActivity>();
            await projectActivityRepo.DeleteSyncedItems();
        }

        /// <summary>
        /// Project-scoped variant, used by SyncDownInternal when the server forces a full sync.
        /// </summary>
        private async Task DeleteNonDirtyItems(Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReport>();
            await repo.DeleteSyncedItems(projectId);
            
            // Weather is cleared with Drop, which takes no project id, unlike the other tables in
            // this method.
            var weatherRepo = await db.GetRepository<DailyReportWeather>();
            await weatherRepo.Drop();

            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            await workforceRepo.DeleteSyncedItems(projectId);

            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            await equipmentRepo.DeleteSyncedItems(projectId);

            var observationRepo = await db.GetRepository<DailyReportObservation>();
            await observationRepo.DeleteSyncedItems(projectId);

            var healthSafeRepo = await db.GetRepository<DailyReportHealthSafety>();
            await healthSafeRepo.DeleteSyncedItems(projectId);

            var visitorsRepo = await db.GetRepository<DailyReportVisitor>();
            await visitorsRepo.DeleteSyncedItems(projectId);

            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            await deliveryRepo.DeleteSyncedItems(projectId);

            var commentRepo = await db.GetRepository<DailyReportComment>();
            await commentRepo.DeleteSyncedItems(projectId);

            var docRepo = await db.GetRepository<DailyReportDocument>();
            await docRepo.DeleteSyncedItems(projectId);
            
            var projectWorkforceRepo = await db.GetRepository<ProjectWorkforce>();
            await projectWorkforceRepo.DeleteSyncedItems(projectId);
            
            var projectEquipmentRepo = await db.GetRepository<ProjectEquipment>();
            await projectEquipmentRepo.DeleteSyncedItems(projectId);

            var projectActivityRepo = await db.GetRepository<ProjectActivity>();
            await projectActivityRepo.DeleteSyncedItems(projectId);
        }

        /// <summary>
        /// Removes local daily report data for the given project ids through
        /// DeleteProjectRelatedItems. This covers the report, weather, section and project-list
        /// tables.
        /// </summary>
        public async Task CleanDeletedProjects(IEnumerable<Guid> projectIds)
        {
            // Materialised once so the same array is passed to each of the repositories below.
            var projectIdsArray = projectIds.Safe().ToArray();

            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var repo = await db.GetRepository<DailyReport>();
            await repo.DeleteProjectRelatedItems(projectIdsArray);

            var weatherRepo = await db.GetRepository<DailyReportWeather>();
            await weatherRepo.DeleteProjectRelatedItems(projectIdsArray);

            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            await workforceRepo.DeleteProjectRelatedItems(projectIdsArray);

            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            await equipmentRepo.DeleteProjectRelatedItems(projectIdsArray);

            var observationRepo = await db.GetRepository<DailyReportObservation>();
            await observationRepo.DeleteProjectRelatedItems(projectIdsArray);

            var healthSafeRepo = await db.GetRepository<DailyReportHealthSafety>();
            await healthSafeRepo.DeleteProjectRelatedItems(projectIdsArray);

            var visitorRepo = await db.GetRepository<DailyReportVisitor>();
            await visitorRepo.DeleteProjectRelatedItems(projectIdsArray);

            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            await deliveryRepo.DeleteProjectRelatedItems(projectIdsArray);

            var commentRepo = await db.GetRepository<DailyReportComment>();
            await commentRepo.DeleteProjectRelatedItems(projectIdsArray);

            var docRepo = await db.GetRepository<DailyReportDocument>();
            await docRepo.DeleteProjectRelatedItems(projectIdsArray);
            
            var projectWorkforceRepo = await db.GetRepository<ProjectWorkforce>();
            await projectWorkforceRepo.DeleteProjectRelatedItems(projectIdsArray);
            
            var projectEquipmentRepo = await db.GetRepository<ProjectEquipment>();
            await projectEquipmentRepo.DeleteProjectRelatedItems(projectIdsArray);

            var projectActivityRepo = await db.GetRepository<ProjectActivity>();
            await projectActivityRepo.DeleteProjectRelatedItems(projectIdsArray);
        }
        
        /// <summary>
        /// Removes section rows belonging to the given report ids; called from SyncDownEntity when
        /// the server reports deleted reports. It opens its own handle from the database service
        /// rather than using the one SyncDownEntity holds.
        /// </summary>
        private async Task CleanDeletedDailyReport(Guid[] dailyReportIds)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account);

            var weatherRepo = await db.GetRepository<DailyReportWeather>();
            await weatherRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var workforceRepo = await db.GetRepository<DailyReportWorkforce>();
            await workforceRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var equipmentRepo = await db.GetRepository<DailyReportEquipment>();
            await equipmentRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var observationRepo = await db.GetRepository<DailyReportObservation>();
            await observationRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var healthSafeRepo = await db.GetRepository<DailyReportHealthSafety>();
            await healthSafeRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var visitorRepo = await db.GetRepository<DailyReportVisitor>();
            await visitorRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var deliveryRepo = await db.GetRepository<DailyReportDelivery>();
            await deliveryRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var commentRepo = await db.GetRepository<DailyReportComment>();
            await commentRepo.DeleteDailyReportRelatedItems(dailyReportIds);

            var docRepo = await db.GetRepository<DailyReportDocument>();
            await docRepo.DeleteDailyReportRelatedItems(dailyReportIds);
        }
    }
}
