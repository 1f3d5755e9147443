/*
 * Declares project synchronization: refreshing the project list, reading and updating per-project
 * sync records with row versions, fetching sync metadata, and running a project sync that reports
 * progress through a callback.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Database;

namespace LannoDor.Core.Interfaces;

public interface IProjectSyncService
{
	bool IsMaintenanceMode { get; set; }

	Task<bool> SyncProjectList(bool ignoreThrottle = false);

	Task<bool> ForceCompleteSync();

	Task ResetSyncContexts();

	Task<bool> ProjectDataExists(Guid projectId, CancellationToken token = default);

	Task<ProjectSync?> GetProjectSync(Guid projectId, ProjectSyncType projectSyncType);

	/// <summary>
	/// The caller supplies the user database connection along with the row version and optional
	/// modified-since time.
	/// </summary>
	Task UpdateProjectSync(IDatabaseConnection userDb, ProjectSync projectSync, byte[] rowVersion,
		DateTimeOffset? modifiedSince);

	string LocalizeSyncStatus(string key, int count, int total);

	Task CleanupForFullSync(Account? account, Guid projectId);

	Task<ServerResult<SyncMetadata>> GetProjectSyncMetadata(Guid projectId, byte[]? rowVersion = null);

	/// <summary>
	/// progressCallback takes a Guid, two ints and the SyncEntity in progress, and returns a Task.
	/// </summary>
	Task SyncProject(Account? account,
		Guid projectId,
		SyncMetadata? metadata,
		byte[] rowVersion,
		Func<Guid, int, int, SyncEntity, Task> progressCallback);
}
