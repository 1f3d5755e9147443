/*
 * A join row between a takeoff geometry (GeometryId) and a label (LabelId), scoped to a project
 * and snapshot. One geometry can carry several labels through several such rows.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// Which label a geometry carries.
/// </summary>
public class SmartPathGeometryLabelRelation : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, ISynchronizableEntity, ITakeoffSnapshotEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public Guid GeometryId { get; set; }

    public Guid LabelId { get; set; }
}
