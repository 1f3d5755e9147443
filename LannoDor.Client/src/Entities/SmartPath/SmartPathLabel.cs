using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// A label (or tag, by its group type) that takeoff geometries can carry.
/// </summary>
public class SmartPathLabel : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public int LabelId { get; set; }

    public string LabelName { get; set; }

    public int LabelGroupId { get; set; }

    public string LabelGroupName { get; set; }

    public int LabelGroupType { get; set; }
}
