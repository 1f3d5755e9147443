/*
 * Counts a sync as successful only when it ended with NoUpdates or WithUpdates.
 */
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Extensions;

public static class SyncResultExtensions
{
    public static bool IsSuccessful(this SyncResult result)
    {
        return result == SyncResult.NoUpdates || result == SyncResult.WithUpdates;
    }
}
