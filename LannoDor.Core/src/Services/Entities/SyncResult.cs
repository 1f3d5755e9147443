/*
 * Sync outcome; NotExecuted is 0, so an unset result reads NotExecuted.
 */
namespace LannoDor.Core.Services.Entities
{
    public enum SyncResult
    {
        NotExecuted,
        NoConnection,
        Error,
        NoUpdates,
        WithUpdates
    }
}
