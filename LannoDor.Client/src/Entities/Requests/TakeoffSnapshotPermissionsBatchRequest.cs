/*
 * Bundles an array of takeoff snapshot permissions with one project id.
 */
using LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Client.Entities.Requests;

public record TakeoffSnapshotPermissionsBatchRequest( TakeoffSnapshotPermission[] TakeoffSnapshotPermissions, Guid ProjectId );
