/*
 * Pulls one entity type's changes for a project from the server page by page and applies them to
 * the local database. It first reads that entity's entry in the sync metadata to decide whether to
 * skip, sync incrementally or start over from scratch. Each page is split into inactive rows,
 * which are deleted, and active rows, which are upserted. After each page it advances a row
 * version cursor, and it can save that cursor and report progress through the optional callbacks.
 */
using System.Diagnostics;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class ProjectSyncService : IProjectSyncService
{
    public async Task SyncProjectData<T, T2>(
            IDatabaseConnection db,
            Guid projectId,
            byte[]? startRowVersion,
            SyncMetadata? syncData,
            string entityName,
            Func<Guid, byte[]?, byte[]?, byte[]?, Task<ServerResult<T2>>> syncFunction,
            Func<ProjectSync?>? getEntityProjectSync = null,
            Func<T[], T[], Task>? extraWork = null,
            Func<int, int, Task<string>>? statusFormat = null,
            bool forceManualFullSync = false,
            Func<IRepository<T>, Task>? forceManualClear = null)
        where T : class, IKeyEntity, IActiveEntity, new()
        where T2 : EntitySync<T>
    {
        var entity = syncData.Entities.FirstOrDefault(e => e.Entity == entityName);

        // Skips only when nothing forces a full sync and the entity entry reports FullSync false
        // with Count 0; if the entry is missing, both comparisons are false, so the sync still
        // runs.
        if (!forceManualFullSync && !syncData.ForceFullSync && entity?.FullSync == false && entity?.Count == 0)
        {
            return;
        }

        var repository = await db.GetRepository<T>();
        var syncRepo = await db.GetRepository<ProjectSync>();

        // The metadata flag ForceFullSync alone only prevents the early return above; clearing and
        // restarting from null happen only for the manual flag or the entity's own FullSync.
        if (forceManualFullSync || entity is { FullSync: true })
        {
            _logger.Warn($"Entering full sync mode. forceManualFullSync = {forceManualFullSync} and entity is {{ FullSync: true }} = {entity is { FullSync: true }}");
            // Falls back to a completed task so the await works when no clear callback was given.
            await (forceManualClear?.Invoke(repository) ?? Task.CompletedTask);

            startRowVersion = null;
            // Metadata is fetched again from a null start so that entity.Count, used for progress,
            // reflects the full row total rather than a delta.
            var result = await _client.GetProjectSyncMetadata(projectId, startRowVersion);
            entity = result.Payload.Entities.FirstOrDefault(e => e.Entity == entityName);
        }
        var currentRowVersion = startRowVersion;
        T2? response = null;
        var entityProjectSync = getEntityProjectSync?.Invoke();
        var count = 0;

        // response is null before the first call, so the loop always makes at least one request
        // and ends only when the server marks the sync completed.
        while (!(response?.IsSyncCompleted ?? false))
        {
            await UpdateStatus();

            var sw = new Stopwatch();
            sw.Start();
            // startRowVersion stays fixed for the whole run while currentRowVersion moves page by
            // page, and every page is bounded by the metadata's EndRowVersion.
            response = (await syncFunction(projectId, startRowVersion, currentRowVersion, syncData.EndRowVersion)).ThrowIfError();
            sw.Stop();

            // A page with no data array is not treated as an error: both cursors, the metadata
            // entry and the counter are reset, and the loop starts again from the beginning.
            if (response.Data == null)
            {
                // Don't throw
                _logger.Warn($"Sync call of {typeof(T).Name} was made but result is null; Forcing full sync; {startRowVersion}; {currentRowVersion}; {syncData.EndRowVersion}");
                response.IsSyncCompleted = false;
                startRowVersion = null;
                currentRowVersion = null;
                var result = await _client.GetProjectSyncMetadata(projectId, null);
                entity = result.Payload.Entities.FirstOrDefault(e => e.Entity == entityName);
                count = 0;
                continue;
            }

            count += response.Data.Length;
            _logger.Info($"Sync of {typeof(T).Name} with start {(startRowVersion == null ? "null" : Convert.ToBase64String(startRowVersion))}; current {(currentRowVersion == null ? "null" : Convert.ToBase64String(currentRowVersion))}; end {Convert.ToBase64String(syncData.EndRowVersion)} for {response.Data.Length} items took {sw.Elapsed}");

            // The server signals deletions by sending rows with IsActive false.
            var itemsToDelete = response.Data.Where(e => !e.IsActive).ToArray();
            var itemsToUpdate = response.Data.Where(e => e.IsActive).ToArray();

            if (extraWork != null)
            {
                // The callback receives updates first and deletions second, and runs before the
                // repository writes below.
                await extraWork(itemsToUpdate.Safe().ToArray(), itemsToDelete.Safe().ToArray());
            }
            await repository.DeleteAll(itemsToDelete, e => e.Id);
            await repository.InsertOrUpdateAll(itemsToUpdate);

            // The next page starts at NextRowVersion, or at EndRowVersion when the server gives no
            // next version.
            currentRowVersion = response.NextRowVersion ?? response.EndRowVersion;

            if (entityProjectSync != null)
            {
                // The cursor is stored after each applied page, not just at the end.
                entityProjectSync.RowVersion = currentRowVersion;

                await syncRepo.InsertOrUpdate(entityProjectSync);
            }
        }

        await UpdateStatus();

        async Task UpdateStatus()
        {
            if (statusFormat != null)
            {
                // Reports items fetched so far against the entity's total; for example, two pages
                // of 500 with Count 1200 report (1000, 1200).
                await statusFormat(count, entity!.Count);
            }
        }
    }
}
