/*
 * The sync state of a project: syncing, synced, failed or offline.
 */
namespace LannoDor.Core.Enums
{
	public enum ProjectSyncStatus
	{
		Syncing,
		Synced,
		Failed,
		Offline
	}
}
