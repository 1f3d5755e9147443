/*
 * Moves SmartPath data between the server and the local user database. SyncDown first pushes
 * pending local changes, then pulls seven entity kinds page by page through SyncDownEntity in a
 * fixed order. It reports progress per kind and finally stores the end row version in a
 * ProjectSync record as the next starting point. SyncUp uploads dirty snapshots and permissions,
 * and concurrent callers share one running task through _currentSyncUp. InitSync ties saves to
 * uploads.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.SmartPath.Sync;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database;
using LannoDor.Logging;
using System.Diagnostics;
using System.Reactive.Linq;
using Mx = MvvmCross.Mvx;

namespace LannoDor.Core.Services
{
    public partial class SmartPathService : ISmartPathService
    {
        /// <summary>
        /// Each true pushed on the subject starts a SyncUp without waiting for it, and false values
        /// are dropped. The save methods push false when the caller supplied its own database
        /// connection, so writes made on a caller's connection do not start an automatic upload.
        /// </summary>
        private void InitSync()
        {
            _shouldSyncUpOnSaveSubject
                .Where(shouldSync => shouldSync)
                .Subscribe(_ => SyncUp().FireAndForget());
        }

        public async Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[]? rowVersion = null)
        {
            return await _smartPathClient.GetSyncMetadata(projectId, startRowVersion: rowVersion);
        }

        public async Task SyncDown(
            Guid projectId,
            SyncMetadata? metadata,
            byte[]? startRowVersion,
            Func<Guid, int, int, SyncEntity, Task> progressCallback,
            Func<int, int, string>? statusFormat = null)
        {
            // Pending local changes are pushed before any server rows are written locally.
            await SyncUp().Safe();

            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);

            IRepository<ProjectSync> projectSyncRepo = await db.GetRepository<ProjectSync>();

            // Loaded before the early return below; if no record exists for this project and sync
            // type, one is created only after every entity kind has been downloaded.
            ProjectSync? projectSync = await projectSyncRepo.Get(x => x.ProjectId == projectId && x.ProjectSyncType == ProjectSyncType.SmartPathProjectData);

            var result = metadata;

            // With no metadata nothing is downloaded and the stored row version stays as it was,
            // though the SyncUp above has already run.
            if (result is null)
            {
                return;
            }

            // IMPORTANT: The order of sync relates to foreign key
            // dependencies. The listing order in the SyncData payload
            // is not guaranteed, so we need to explicitly sync the data
            // in the correct order.

            await SyncDownEntity<SmartPathAnnotation, SmartPathAnnotationSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "Annotation",
                (id, start, next, end) => _smartPathClient.GetSmartPathAnnotations(id, start, next, end),
                async (count, total) =>
                {
                    // Every progress lambda has this shape: it reports to the caller's callback,
                    // tagged with the entity kind, and then returns the formatted status text.
                    // That text is null when no statusFormat was given, which SyncDownEntity
                    // treats as nothing to display.
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathAnnotation);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<SmartPathGeometry, SmartPathGeometrySync>(
                db,
                projectId,
                startRowVersion,
                result,
                "Geometry",
                (id, start, next, end) => _smartPathClient.GetSmartPathGeometries(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathGeometry);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<SmartPathLabel, SmartPathLabelSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "Label",
                (id, start, next, end) => _smartPathClient.GetSmartPathLabels(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathLabel);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<SmartPathGeometryLabelRelation, SmartPathGeometryLabelRelationSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "GeometryLabelRelation",
                (id, start, next, end) => _smartPathClient.GetSmartPathGeometryLabelRelations(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathGeometryLabelRelation);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<TakeoffSnapshotDocument, TakeoffSnapshotDocumentSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "TakeoffSnapshotDocument",
                (id, start, next, end) => _smartPathClient.GetTakeoffSnapshotDocuments(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathTakeoffSnapshotDocument);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<TakeoffSnapshotPermission, TakeoffSnapshotPermissionSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "TakeoffSnapshotPermission",
                (id, start, next, end) => _smartPathClient.GetTakeoffSnapshotPermissions(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathTakeoffSnapshotPermission);
                    }

                    return statusFormat?.Invoke(count, total);
                });

            await SyncDownEntity<TakeoffSnapshot, TakeoffSnapshotSync>(
                db,
                projectId,
                startRowVersion,
                result,
                "TakeoffSnapshot",
                (id, start, next, end) => _smartPathClient.GetTakeoffSnapshots(id, start, next, end),
                async (count, total) =>
                {
                    if (progressCallback is not null)
                    {
                        await progressCallback.Invoke(projectId, count, total, SyncEntity.SmartPathTakeoffSnapshot);
                    }

                    return statusFormat?.Invoke(count, total);
                },
                async (newEntities, deletedEntities) =>
                {
                    // Only the IDs of snapshots marked deleted are used; their dependent rows in
                    // five tables go before SyncDownEntity deletes the snapshot rows themselves.
                    if (deletedEntities.Any())
                    {
                        //For geometries, marked as deleted are handled via SyncDownEntity and saved to repo with delete or add/update
                        await CleanDeletedTakeoffSnapshots(deletedEntities.Select(e => e.Id).ToArray());
                    }
                }
            );

            projectSync ??= new ProjectSync() { Id = Guid.NewGuid(), ProjectId = projectId, ProjectSyncType = ProjectSyncType.SmartPathProjectData };

            // EndRowVersion is recorded only after all seven kinds succeed, so an exception in any
            // kind leaves the previous row version stored and the next sync starts from there
            // again.
            projectSync.RowVersion = result.EndRowVersion;

            await projectSyncRepo.InsertOrUpdate(projectSync);
        }

        /// <summary>
        /// Downloads one entity kind in pages and applies each page to the local table. T is the
        /// stored entity and T2 the server page carrying Entities and Metadata. syncFunction
        /// receives the project, the original start row version, the current page cursor and the
        /// end row version. extraWork sees each page's kept and deleted entities before they are
        /// written.
        /// </summary>
        private async Task SyncDownEntity<T, T2>(
            IDatabaseConnection db,
            Guid projectId,
            byte[]? startRowVersion,
            SyncMetadata syncData,
            string entityName,
            Func<Guid, byte[]?, byte[]?, byte[]?,
            Task<ServerResult<T2>>> syncFunction,
            Func<int, int, Task<string?>>? statusFormat = null,
            Func<T[], T[], Task>? extraWork = null)
            where T : class, IKeyEntity, IDeletableEntity, new()
            where T2 : SmartPathEntitySync<T>
        {
            SyncMetadata.EntitySummary? entity = syncData.Entities.FirstOrDefault(e => e.Name == entityName);

            // Skips the kind when the server did not force a full sync and the kind's summary says
            // no full sync with zero changes. Example: ForceFullSync false, FullSync false and
            // Count 0 skips the kind, while Count 3 downloads it. If no summary matches
            // entityName, entity?.FullSync is null, the pattern fails and the kind is downloaded
            // anyway.
            if (syncData.ForceFullSync is false && entity?.FullSync is false && entity.Count == 0)
            {
                return;
            }

            IRepository<T> repo = await db.GetRepository<T>();

            T2? sync = default;

            // startRowVersion stays fixed for every page, while currentRowVersion advances with
            // each response's NextRowVersion.
            byte[]? currentRowVersion = startRowVersion;

            var count = 0;

            // Reads count and entity as they are at the moment of the call, so it shows progress
            // so far. It does nothing without a formatter or a summary, and it never replaces the
            // overlay text with blank text.
            async Task CallStatusFormat()
            {
                if (statusFormat is not null && entity is not null)
                {
                    var statusTest = await statusFormat(count, entity.Count);
                    if (string.IsNullOrWhiteSpace(statusTest) is false)
                    {
                        Mx.IoCProvider.Resolve<ILoadingOverlay>().UpdateText(statusTest);
                    }
                }
            }

            // sync is null on entry, which compares unequal to true, so at least one page is
            // always fetched; the loop ends only when a page reports the sync as completed.
            while (sync?.Metadata.IsSyncCompleted != true)
            {
                await CallStatusFormat();

                var sw = new Stopwatch();
                sw.Start();

                sync = (await syncFunction(projectId, startRowVersion, currentRowVersion, syncData.EndRowVersion)).ThrowIfError();

                sw.Stop();

                if (sync.Entities is null)
                {
                    //Should never happen
                    _logger.Warn($"Sync call of {typeof(T).Name} was made but result is null; Forcing full sync; {startRowVersion}; {currentRowVersion}; {syncData.EndRowVersion}");

                    //Brute forces setting back to full sync if we run in to this issue for whatever reason
                    sync.Metadata.IsSyncCompleted = false;
                    // Clearing both row versions makes the next request a full download from the
                    // start. The metadata is read again only to refresh this kind's summary so the
                    // progress total matches, and count restarts at zero. syncData.EndRowVersion
                    // stays the end bound.
                    startRowVersion = null;
                    currentRowVersion = null;
                    ServerResult<SyncMetadata> result = await _smartPathClient.GetSyncMetadata(projectId, startRowVersion: null);
                    entity = result.Payload.Entities.FirstOrDefault(e => e.Name == entityName);
                    count = 0;
                    continue;
                }

                count += sync.Entities.Length;

                _logger.Info($"sync of {typeof(T).Name} with start {(startRowVersion is null ? "null" : Convert.ToBase64String(startRowVersion))}; current {(currentRowVersion is null ? "null" : Convert.ToBase64String(currentRowVersion))}; end {Convert.ToBase64String(syncData.EndRowVersion)} for {sync.Entities.Length} items took {sw.Elapsed}");

                // A page is split by IsDeleted: deleted items are removed by Id and the rest are
                // inserted or updated, so rows marked deleted are never stored locally.
                T[] entitiesToDelete = sync.Entities.Where(e => e.IsDeleted).ToArray();

                T[] entitiesToAddOrUpdate = sync.Entities.Where(e => e.IsDeleted is false).ToArray();

                if (extraWork is not null)
                {
                    await extraWork(entitiesToAddOrUpdate.Safe().ToArray(), entitiesToDelete.Safe().ToArray());
                }

                await repo.DeleteAll(entitiesToDelete, e => e.Id);

                //Putting this sync data on the inner loop should make it more robust to errors.
                await repo.InsertOrUpdateAll(entitiesToAddOrUpdate);

                currentRowVersion = sync.Metadata.NextRowVersion;
            }

            await CallStatusFormat();
        }

        /// <summary>
        /// Returns at once when offline. Otherwise every caller awaits the same task, so a failure
        /// in the shared upload is rethrown to each of them.
        /// </summary>
        public async Task SyncUp()
        {
            if (_connectivityService.IsConnected is false)
            {
                return;
            }

            // Task.IsCompleted is already true for faulted and canceled tasks, so a new upload
            // starts whenever there is no task yet or the last one has finished.
            if (_currentSyncUp is null || _currentSyncUp.IsCanceled || _currentSyncUp.IsFaulted || _currentSyncUp.IsCompleted)
            {
                _currentSyncUp = SyncUpInternal();
            }

            await _currentSyncUp;
        }

        /// <summary>
        /// Snapshots are uploaded before permissions. SyncUpEntity hands each callback a project ID
        /// and its entities, which are forwarded to the matching client update.
        /// </summary>
        private async Task SyncUpInternal()
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            await db.SyncUpEntity<TakeoffSnapshot>(async (projectId, entities) => await _smartPathClient.UpdateTakeoffSnapshots(projectId, entities));
            await db.SyncUpEntity<TakeoffSnapshotPermission>(async (projectId, entities) => await _smartPathClient.UpdateTakeoffSnapshotPermissions(projectId, entities));
        }
    }
}
