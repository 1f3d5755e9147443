/*
 * Declares asynchronous server calls for smart path and takeoff data: a sync-metadata query,
 * windowed fetches of each smart path and takeoff entity kind, and two batch updates for takeoff
 * snapshots and their permissions. Every call takes the project id first and returns a Task
 * wrapping a ServerResult, so callers await it and then inspect the wrapped result.
 */
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.SmartPath.Sync;
using LannoDor.Client.Entities.Sync;

namespace LannoDor.Client.Interfaces
{
    public interface ISmartPathClient
    {
        /// <summary>
        /// Takes only a start row version, unlike the fetch methods below, which also take current
        /// and end bounds.
        /// </summary>
        Task<ServerResult<SyncMetadata>> GetSyncMetadata(System.Guid projectId, byte[] startRowVersion);
        /// <summary>
        /// Uses the same start, current and end row-version triple as the project service client's
        /// entity fetches, each passed as a byte array.
        /// </summary>
        Task<ServerResult<SmartPathAnnotationSync>> GetSmartPathAnnotations(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<SmartPathGeometrySync>> GetSmartPathGeometries(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<SmartPathLabelSync>> GetSmartPathLabels(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<SmartPathGeometryLabelRelationSync>> GetSmartPathGeometryLabelRelations(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<TakeoffSnapshotSync>> GetTakeoffSnapshots(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<TakeoffSnapshotPermissionSync>> GetTakeoffSnapshotPermissions(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<TakeoffSnapshotDocumentSync>> GetTakeoffSnapshotDocuments(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        /// <summary>
        /// Sends the whole array in one call, and the outcome comes back as a single UpdateResult
        /// rather than one result per entity.
        /// </summary>
        Task<ServerResult<UpdateResult>> UpdateTakeoffSnapshotPermissions(System.Guid projectId, TakeoffSnapshotPermission[] entities);
        Task<ServerResult<UpdateResult>> UpdateTakeoffSnapshots(System.Guid projectId, TakeoffSnapshot[] entities);
    }
}
