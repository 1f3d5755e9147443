/*
 * Removes local SmartPath data from the user database at four scopes. It can drop whole tables for
 * an account, delete rows tied to given project IDs, delete rows that hang off given takeoff
 * snapshot IDs, or delete rows reported as synced. Every method opens the user database through
 * _databaseService and then works through the repositories one after another in a fixed sequence.
 * CleanupForFullSync wraps the per-project synced-row deletion in an explicit SQL transaction on
 * the connection it opened, so for that project either all seven tables are cleared or none are.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.SmartPath.Sync;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;
using Mx = MvvmCross.Mvx;

namespace LannoDor.Core.Services
{
    public partial class SmartPathService : ISmartPathService
    {
        /// <summary>
        /// Drops five tables outright with recreate set to false: snapshot documents, annotations,
        /// geometries, labels and geometry-label relations. The TakeoffSnapshot and
        /// TakeoffSnapshotPermission tables are left in place. It uses the account passed in rather
        /// than the signed-in one, so it works on that account's database.
        /// </summary>
        public async Task DeleteStructure(Client.Entities.Account account)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(account);

            IRepository<TakeoffSnapshotDocument> takeoffSnapshotFile = await db.GetRepository<TakeoffSnapshotDocument>();
            await takeoffSnapshotFile.Drop(recreate: false);

            IRepository<SmartPathAnnotation> smartPathAnnotation = await db.GetRepository<SmartPathAnnotation>();
            await smartPathAnnotation.Drop(recreate: false);

            IRepository<SmartPathGeometry> smartPathGeometry = await db.GetRepository<SmartPathGeometry>();
            await smartPathGeometry.Drop(recreate: false);

            IRepository<SmartPathLabel> smartPathLabel = await db.GetRepository<SmartPathLabel>();
            await smartPathLabel.Drop(recreate: false);

            IRepository<SmartPathGeometryLabelRelation> smartPathGeometryLabelRelation = await db.GetRepository<SmartPathGeometryLabelRelation>();
            await smartPathGeometryLabelRelation.Drop(recreate: false);
        }

        /// <summary>
        /// Deletes the rows whose project is in projectIds from seven tables, snapshots and
        /// permissions included. The repositories are asked in turn and nothing groups the seven
        /// calls into one transaction, so a failure part way leaves the earlier tables already
        /// cleaned.
        /// </summary>
        public async Task CleanDeletedProjects(IEnumerable<Guid> projectIds)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);

            IRepository<TakeoffSnapshot> takeoffSnapshot = await db.GetRepository<TakeoffSnapshot>();
            await takeoffSnapshot.DeleteProjectRelatedItems(projectIds);

            IRepository<TakeoffSnapshotPermission> takeoffSnapshotPermission = await db.GetRepository<TakeoffSnapshotPermission>();
            await takeoffSnapshotPermission.DeleteProjectRelatedItems(projectIds);

            IRepository<TakeoffSnapshotDocument> takeoffSnapshotFile = await db.GetRepository<TakeoffSnapshotDocument>();
            await takeoffSnapshotFile.DeleteProjectRelatedItems(projectIds);

            IRepository<SmartPathAnnotation> smartPathAnnotation = await db.GetRepository<SmartPathAnnotation>();
            await smartPathAnnotation.DeleteProjectRelatedItems(projectIds);

            IRepository<SmartPathGeometry> smartPathGeometry = await db.GetRepository<SmartPathGeometry>();
            await smartPathGeometry.DeleteProjectRelatedItems(projectIds);

            IRepository<SmartPathLabel> smartPathLabel = await db.GetRepository<SmartPathLabel>();
            await smartPathLabel.DeleteProjectRelatedItems(projectIds);

            IRepository<SmartPathGeometryLabelRelation> smartPathGeometryLabelRelation = await db.GetRepository<SmartPathGeometryLabelRelation>();
            await smartPathGeometryLabelRelation.DeleteProjectRelatedItems(projectIds);
        }

        /// <summary>
        /// Called from SyncDown when the server reports takeoff snapshots as deleted. It removes
        /// the rows that reference those snapshots in five tables and leaves labels alone. The
        /// snapshot rows themselves are removed afterwards by SyncDownEntity, which runs this extra
        /// work before its own DeleteAll.
        /// </summary>
        private async Task CleanDeletedTakeoffSnapshots(Guid[] takeoffSnapshotIds)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);

            IRepository<SmartPathAnnotation> smartPathAnnotation = await db.GetRepository<SmartPathAnnotation>();
            await smartPathAnnotation.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds);

            IRepository<SmartPathGeometry> smartPathGeometry = await db.GetRepository<SmartPathGeometry>();
            await smartPathGeometry.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds);

            IRepository<SmartPathGeometryLabelRelation> smartPathGeometryLabelRelation = await db.GetRepository<SmartPathGeometryLabelRelation>();
            await smartPathGeometryLabelRelation.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds);

            IRepository<TakeoffSnapshotPermission> takeoffSnapshotPermission = await db.GetRepository<TakeoffSnapshotPermission>();
            await takeoffSnapshotPermission.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds);

            IRepository<TakeoffSnapshotDocument> takeoffSnapshotFile = await db.GetRepository<TakeoffSnapshotDocument>();
            await takeoffSnapshotFile.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds);
        }

        /// <summary>
        /// Global variant: only the snapshot and permission tables are cleared of synced rows,
        /// across all projects, and the other SmartPath tables keep their rows.
        /// </summary>
        public async Task DeleteNonDirtyItems()
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);

            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            await repo.DeleteSyncedItems();

            IRepository<TakeoffSnapshotPermission> takeoffSnapshotPermissions = await db.GetRepository<TakeoffSnapshotPermission>();
            await takeoffSnapshotPermissions.DeleteSyncedItems();
        }

        /// <summary>
        /// Resolves the current account's database and delegates, so these deletions run without an
        /// explicit transaction.
        /// </summary>
        public async Task DeleteNonDirtyItems(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            await DeleteNonDirtyItems(db, projectId);
        }

        /// <summary>
        /// Takes the connection from the caller so that CleanupForFullSync can run these seven
        /// deletions inside its own transaction. Each DeleteSyncedItems call is scoped to
        /// projectId.
        /// </summary>
        private async Task DeleteNonDirtyItems(IDatabaseConnection db, Guid projectId)
        {
            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            await repo.DeleteSyncedItems(projectId);

            IRepository<TakeoffSnapshotPermission> takeoffSnapshotPermissions = await db.GetRepository<TakeoffSnapshotPermission>();
            await takeoffSnapshotPermissions.DeleteSyncedItems(projectId);

            IRepository<TakeoffSnapshotDocument> takeoffSnapshotDocuments = await db.GetRepository<TakeoffSnapshotDocument>();
            await takeoffSnapshotDocuments.DeleteSyncedItems(projectId);

            IRepository<SmartPathGeometry> smartPathGeometries = await db.GetRepository<SmartPathGeometry>();
            await smartPathGeometries.DeleteSyncedItems(projectId);

            IRepository<SmartPathAnnotation> smartPathAnnotations = await db.GetRepository<SmartPathAnnotation>();
            await smartPathAnnotations.DeleteSyncedItems(projectId);

            IRepository<SmartPathLabel> smartPathLabels = await db.GetRepository<SmartPathLabel>();
            await smartPathLabels.DeleteSyncedItems(projectId);

            IRepository<SmartPathGeometryLabelRelation> smartPathLabelRelations = await db.GetRepository<SmartPathGeometryLabelRelation>();
            await smartPathLabelRelations.DeleteSyncedItems(projectId);
        }

        public async Task CleanupForFullSync(Client.Entities.Account account, Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(account);
            // The transaction is opened with raw SQL on this connection, so every statement up to
            // COMMIT or ROLLBACK must go through this same db object to be covered by it.
            await db.ExecuteAsync("BEGIN TRANSACTION");
            try
            {
                // Uses the connection of the account parameter, so the transaction covers this
                // work.
                await DeleteNonDirtyItems(db, projectId);

                // COMMIT runs inside the try, so a failing commit also reaches the catch and
                // triggers the rollback.
                await db.ExecuteAsync("COMMIT");

                _logger.Info($"SmartPath CleanupForFullSync completed successfully for project {projectId}");
            }
            catch (Exception ex)
            {
                _logger.Error($"SmartPath CleanupForFullSync failed for project {projectId}, rolling back transaction: {ex}", ex);
                // The rollback undoes deletions already made in earlier tables, and the original
                // exception is then rethrown unchanged so the caller's full sync sees the failure.
                await db.ExecuteAsync("ROLLBACK");
                throw;
            }
        }
    }
}
