using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Plan;

/// <summary>
/// Assigns a resource (a crew) to a schedule task.
/// </summary>
public class PlanItemResource : IKeyEntity, IActiveEntity, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid PlanItemId { get; set; }

    public Guid ResourceId { get; set; }

    public bool IsActive { get; set; }
}
