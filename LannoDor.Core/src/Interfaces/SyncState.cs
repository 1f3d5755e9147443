/*
 * The states a sync can be in.
 */
namespace LannoDor.Core.Interfaces;

public enum SyncState
{
	/// <summary>
	/// Unknown is the first member, so it is the default value of SyncState.
	/// </summary>
	Unknown,
	InProgress,
	Completed,
	InError,
	Offline,
	Finalizing
}
