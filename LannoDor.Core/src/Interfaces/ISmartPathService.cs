/*
 * Declares smart path operations. SyncDown pulls data for a project using metadata and a row
 * version, and SyncUp pushes changes. Cleanup covers full syncs, deleted projects and non-dirty
 * items. Takeoff snapshots and their permissions can be read and written. Project-level takeoff
 * templates, labels and tags can be queried.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.ViewModels.Takeoffs;
using LannoDor.Database;

namespace LannoDor.Core.Interfaces;

public interface ISmartPathService
{
	/// <summary>
	/// statusFormat is optional. Its type is a function from two ints to a string, the same shape
	/// as the count and total passed to progressCallback.
	/// </summary>
	Task SyncDown(Guid projectId, SyncMetadata? metadata, byte[] rowVersion,
		Func<Guid, int, int, SyncEntity, Task> progressCallback, Func<int, int, string>? statusFormat = null);

	Task SyncUp();

	Task CleanupForFullSync(Account? account, Guid projectId);

	Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[]? rowVersion = null);

	Task DeleteStructure(Account account);

	Task CleanDeletedProjects(IEnumerable<Guid> projectIds);

	Task DeleteNonDirtyItems();

	// Snapshots
	Task<TakeoffSnapshot> GetTakeoffSnapshot(Guid projectId, Guid id);
	/// <summary>
	/// The optional database parameter lets a caller pass its own connection. When it is omitted,
	/// it is null.
	/// </summary>
	Task UpdateTakeoffSnapshot(TakeoffSnapshot takeoffSnapshot, IDatabaseConnection? database = null);
	Task DeleteTakeoffSnapshot(TakeoffSnapshot takeoffSnapshot, IDatabaseConnection? database = null);
	Task UpdateSnapshotsVisibility(Guid[] takeoffSnapshotIds, bool isVisible);
	Task<TakeoffSnapshotPermission[]> GetTakeoffSnapshotPermissions(Guid projectId);
	Task<TakeoffSnapshotPermission[]> GetTakeoffSnapshotPermissionsForSnapshot(Guid projectId, Guid snapshotId);
	Task UpdateTakeoffSnapshotPermissions(TakeoffSnapshotPermission takeoffSnapshotPermission, IDatabaseConnection? database = null);
	/// <summary>
	/// A permission is created from separate project, takeoff and user ids plus a Permission value,
	/// not from a TakeoffSnapshotPermission object.
	/// </summary>
	Task CreateTakeoffSnapshotPermissions(Guid projectId, Guid takeoffId, Guid userId, Permission permission, IDatabaseConnection? database = null);
	/// <summary>
	/// The token defaults to none, so the lookup cannot be cancelled unless one is passed.
	/// </summary>
	Task<TakeoffSnapshot[]> GetTakeoffSnapshotsForDocument(Guid projectId, Guid documentId, CancellationToken cancellationToken = default);
	
	Task<TakeoffTemplate[]> GetProjectTakeoffTemplates(Guid projectId);
	
	Task<SmartPathLabel[]> GetProjectTakeoffLabelNames(Guid projectId);
	/// <summary>
	/// Label and tag groups are identified by int ids, unlike the Guid ids used elsewhere in this
	/// interface.
	/// </summary>
	Task<SmartPathLabel[]> GetProjectTakeoffLabelsForGroup(Guid projectId, int labelGroupId);
	Task<SmartPathLabel[]> GetProjectTakeoffLabels(Guid projectId);

	/// <summary>
	/// Tag queries mirror the label queries above: names, a single group, or all tags.
	/// </summary>
	Task<SmartPathLabel[]> GetProjectTakeoffTagNames(Guid projectId);
	Task<SmartPathLabel[]> GetProjectTakeoffTagsForGroup(Guid projectId, int tagGroupId);
	Task<SmartPathLabel[]> GetProjectTakeoffTags(Guid projectId);
}
