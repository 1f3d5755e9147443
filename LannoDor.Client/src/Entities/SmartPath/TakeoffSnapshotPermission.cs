using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// What one user may do with a shared takeoff snapshot.
/// </summary>
public class TakeoffSnapshotPermission : IKeyEntity, IProjectRelatedEntity, ITakeoffSnapshotEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid UserId { get; set; }

    public Permission Permission { get; set; }
}
