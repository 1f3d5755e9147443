using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// A takeoff (a set of measured geometries and markups) of a project, shared by permission.
/// </summary>
public class TakeoffSnapshot : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Name { get; set; }

    public PermissionType PermissionType { get; set; }

    public bool IsVisible { get; set; }

    public DateTimeOffset? CreatedOn { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    /// <summary>
    /// Filled locally from their own tables; not stored in this row.
    /// </summary>
    [Ignore]
    public SmartPathAnnotation[] Annotations { get; set; }

    [Ignore]
    public SmartPathGeometry[] Geometries { get; set; }

    [Ignore]
    public TakeoffSnapshotPermission[] Permissions { get; set; }
}
