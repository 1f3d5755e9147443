using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// A document a takeoff snapshot measures on, with the page size and resolution its viewport was drawn at.
/// </summary>
public class TakeoffSnapshotDocument : IKeyEntity, IProjectRelatedEntity, ITakeoffSnapshotEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid DocumentId { get; set; }

    public Guid? ViewportId { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int XRes { get; set; }

    public int YRes { get; set; }
}
