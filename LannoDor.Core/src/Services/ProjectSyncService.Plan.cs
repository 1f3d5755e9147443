/*
 * Downloads a project's plan (plan items, the resource assignments of those items, and plan
 * resources) into the local database, and removes it again when the server stops listing it.
 * SyncPlan is the entry point. It checks the feature flag, then either purges the plan or syncs
 * the three entity types in turn. If any of them fails, all three row versions are cleared. Items
 * and assignments are deleted per project. Plan resources are shared across an organization, so
 * they are deleted only when no other project of that organization still has a plan sync record
 * with a row version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Plan;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services
{
    public partial class ProjectSyncService : IProjectSyncService
    {
        /// <summary>
        /// The flag passed just before the final delegate is true when the stored row version is
        /// null, which happens on first sync or after ResetPlanSync. The final delegate removes
        /// this project's existing rows of that type.
        /// </summary>
        internal async Task SyncPlan(ProjectSyncReference syncReference, Guid projectId, IDatabaseConnection db,
            byte[] startRowVersion, SyncMetadata result, Func<Guid, int, int, SyncEntity, Task> progressCallback = null)
        {
            // When the flag is off, nothing is synced or purged, so any plan rows already cached
            // for the project stay untouched.
            if (!await _featureService.IsFeatureEnabled(FeatureFlags.Plan).SafeOrDefault())
            {
                return;
            }

            // No plan items in the sync metadata means the server withholds the plan; purge what was synced before.
            if (result.Entities.None(e => e.Name == PlanItemEntityName))
            {
                // Purging runs before any download, so a plan that the server lists again later
                // comes back through a full sync.
                await PurgePlan(db, syncReference, projectId).Safe("Unable to purge the plan of a project the server withholds");
                return;
            }

            // Plan entities are download-only, each synced under its own ProjectSync. If any of them fails,
            // their row versions are cleared so the next sync starts over with a full sync.
            try
            {
                await SyncProjectData<PlanItem, EntitySync<PlanItem>>(db, projectId, startRowVersion, result, PlanItemEntityName,
                    (id, start, next, end) => _planClient.GetPlanItems(id, start, next, end),
                    () => syncReference.PlanItemsSync,
                    null,
                    (count, total) => ReportPlanProgress(progressCallback, projectId, count, total, SyncEntity.PlanItem),
                    syncReference.PlanItemsSync.RowVersion == null,
                    repo => repo.DeleteProjectRelatedItems(new[] { projectId }));

                await SyncProjectData<PlanItemResource, EntitySync<PlanItemResource>>(db, projectId, startRowVersion, result, PlanItemResourceEntityName,
                    (id, start, next, end) => _planClient.GetPlanItemResources(id, start, next, end),
                    () => syncReference.PlanItemResourcesSync,
                    null,
                    (count, total) => ReportPlanProgress(progressCallback, projectId, count, total, SyncEntity.PlanItemResource),
                    syncReference.PlanItemResourcesSync.RowVersion == null,
                    repo => repo.DeleteProjectRelatedItems(new[] { projectId }));

                // Resources are synced last. Their delete delegate ignores the repository and
                // calls DeleteOrphanedPlanResources with this project marked as leaving, because
                // resources are kept per organization, not per project.
                await SyncProjectData<PlanResource, EntitySync<PlanResource>>(db, projectId, startRowVersion, result, PlanResourceEntityName,
                    (id, start, next, end) => _planClient.GetPlanResources(id, start, next, end),
                    () => syncReference.PlanResourcesSync,
                    null,
                    (count, total) => ReportPlanProgress(progressCallback, projectId, count, total, SyncEntity.PlanResource),
                    syncReference.PlanResourcesSync.RowVersion == null,
                    _ => DeleteOrphanedPlanResources(db, new[] { projectId }));
            }
            catch (Exception e)
            {
                _logger.Error($"Sync of the plan of Project {projectId} failed; it will fully resync next time. {e}", e);
                // All three records are reset, including those whose sync had already succeeded,
                // so the next run downloads the three types together from scratch.
                await ResetPlanSync(db, syncReference);
            }
        }

        /// <summary>
        /// Removes the plan synced for a project when the server stops returning it.
        /// </summary>
        private static async Task PurgePlan(IDatabaseConnection db, ProjectSyncReference syncReference, Guid projectId)
        {
            await DeletePlanOfProjects(db, new[] { projectId });
            await ResetPlanSync(db, syncReference);
        }

        /// <summary>
        /// Rewinds the three plan entity types to a full sync by clearing the row version the server last handed out.
        /// </summary>
        private static async Task ResetPlanSync(IDatabaseConnection db, ProjectSyncReference syncReference)
        {
            var projectSyncRepo = await db.GetRepository<ProjectSync>();
            // These are the same objects that syncReference holds. Clearing them updates both the
            // stored records and the in-memory reference that the caller keeps.
            foreach (var planSync in new[] { syncReference.PlanItemsSync, syncReference.PlanItemResourcesSync, syncReference.PlanResourcesSync })
            {
                planSync.RowVersion = null;
                await projectSyncRepo.InsertOrUpdate(planSync);
            }
        }

        /// <summary>
        /// The result is always an empty string. A null callback just skips reporting and never
        /// fails the sync.
        /// </summary>
        private static async Task<string> ReportPlanProgress(Func<Guid, int, int, SyncEntity, Task> progressCallback, Guid projectId, int count, int total, SyncEntity entity)
        {
            if (progressCallback != null)
            {
                await progressCallback(projectId, count, total, entity);
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes the cached plan items and assignments of the given projects, then drops
        /// plan resources no longer backed by a synced project of their organization.
        /// </summary>
        private static async Task DeletePlanOfProjects(IDatabaseConnection db, IEnumerable<Guid> projectIds)
        {
            var itemRepo = await db.GetRepository<PlanItem>();
            var assignmentRepo = await db.GetRepository<PlanItemResource>();

            await itemRepo.DeleteProjectRelatedItems(projectIds);
            await assignmentRepo.DeleteProjectRelatedItems(projectIds);

            await DeleteOrphanedPlanResources(db, projectIds);
        }

        /// <summary>
        /// Plan resources aren't project-scoped. A resource is kept only while some project of its
        /// organization, other than the given ones, has a synced plan; anything left over is dropped.
        /// </summary>
        private static async Task DeleteOrphanedPlanResources(IDatabaseConnection db, IEnumerable<Guid> projectIds)
        {
            var projectRepo = await db.GetRepository<Project>();
            var projectSyncRepo = await db.GetRepository<ProjectSync>();
            var resourceRepo = await db.GetRepository<PlanResource>();

            // In PurgePlan the deletion runs before ResetPlanSync, so the leaving project's own
            // sync record may still hold a row version at this point. Excluding it here stops that
            // stale record from keeping its organization's resources.
            var leaving = projectIds.ToHashSet();

            // Example: organization A has projects P1 and P2, and P1 is leaving. If P2's plan sync
            // has a row version, A's resources stay. If P2's row version is null, A drops out of
            // the kept set and A's resources are deleted.
            var handedOutProjects = (await projectSyncRepo.List(s =>
                s.ProjectSyncType == ProjectSyncType.Plan && s.RowVersion != null)).Select(s => s.ProjectId).ToHashSet();

            // A project with no OrganizationId never keeps any resource alive.
            var keptOrganizations = (await projectRepo.List())
                .Where(p => !leaving.Contains(p.Id) && p.OrganizationId.HasValue && handedOutProjects.Contains(p.Id))
                .Select(p => p.OrganizationId.Value).ToHashSet();

            // This also removes resources of organizations that have no local project at all.
            var orphaned = (await resourceRepo.List()).Where(r => !keptOrganizations.Contains(r.OrganizationId)).ToList();
            await resourceRepo.DeleteAll(orphaned, r => r.Id);
        }

        /// <summary>
        /// Drops all three plan tables outright, covering every project, with no per-project
        /// filtering and no reset of the sync records.
        /// </summary>
        private static async Task DropPlan(IDatabaseConnection db)
        {
            var itemRepo = await db.GetRepository<PlanItem>();
            var assignmentRepo = await db.GetRepository<PlanItemResource>();
            var resourceRepo = await db.GetRepository<PlanResource>();

            await itemRepo.Drop();
            await assignmentRepo.Drop();
            await resourceRepo.Drop();
        }

        /// <summary>
        /// Pairs a set of favorite items with the document revision they point to.
        /// </summary>
        private class FavoriteToUpdate
        {
            public FavoriteItem[] FavoriteItems { get; set; }
            public Document CurrentRevision { get; set; }
        }

        private class DocumentItems
        {
            public Document Document { get; set; }
            public IEnumerable<FavoriteItem> FavoriteItems { get; set; }
        }

        /// <summary>
        /// Holds a separate, optional modified-since timestamp for each kind of entity, so each
        /// kind can be bounded on its own.
        /// </summary>
        private class ModifiedSinceValues
        {
            public DateTimeOffset? ModifiedSinceForDocuments { get; set; }
            public DateTimeOffset? ModifiedSinceForProjects { get; set; }
            public DateTimeOffset? ModifiedSinceForFolders { get; set; }
            public DateTimeOffset? ModifiedSinceForLayers { get; set; }
            public DateTimeOffset? ModifiedSinceForIssues { get; set; }
        }
    }
}
