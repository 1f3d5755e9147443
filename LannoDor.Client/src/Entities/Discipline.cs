using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities;

/// <summary>
/// A discipline (trade) of a project that workflows can be filed under.
/// </summary>
public class Discipline : IKeyEntity, IActiveEntity, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsActive { get; set; }

    public string Name { get; set; }

    public int Order { get; set; }

    public Guid ProjectId { get; set; }
}
