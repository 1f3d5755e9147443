/*
 * Queued sync action kind: Create (0), Update or Delete.
 */
namespace LannoDor.Core.Services.IssueSyncQueue
{
    public enum ActionType
    {
        Create,
        Update,
        Delete,
    }
}
