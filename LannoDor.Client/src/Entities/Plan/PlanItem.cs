using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Plan;

/// <summary>
/// A row of a project's schedule: a group, a task or a milestone.
/// </summary>
public class PlanItem : IKeyEntity, IActiveEntity, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid? ParentItemId { get; set; }

    public PlanItemType ItemType { get; set; }

    public string Name { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// The first day; a milestone's only day.
    /// </summary>
    public DateTime? StartDay { get; set; }

    /// <summary>
    /// The day after a task's last day (exclusive).
    /// </summary>
    public DateTime? EndDay { get; set; }

    public bool IsActive { get; set; }
}
