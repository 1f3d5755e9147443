using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Plan;

/// <summary>
/// A resource (a crew) of an organization that schedule tasks can be given.
/// </summary>
public class PlanResource : IKeyEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }

    public string Name { get; set; }

    public bool IsActive { get; set; }
}
