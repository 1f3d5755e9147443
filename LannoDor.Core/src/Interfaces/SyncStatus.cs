/*
 * Immutable progress snapshot of one project's sync: its state, last sync date, current entity and
 * counts.
 */
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces;

public record SyncStatus(
    Guid ProjectId,
    SyncState State,
    DateTimeOffset? LastSyncDate,
    SyncEntity CurrentSyncEntity = SyncEntity.None,
    double EntityCount = 0,
    double TotalEntityCount = 0,
    double CumulativeCount = 0,
    double GlobalTotal = 0
);
