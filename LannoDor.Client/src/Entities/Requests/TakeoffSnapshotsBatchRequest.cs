/*
 * Bundles an array of takeoff snapshots with a single project id.
 */
using LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Client.Entities.Requests;

public record TakeoffSnapshotsBatchRequest( TakeoffSnapshot[] TakeoffSnapshots, Guid ProjectId );
