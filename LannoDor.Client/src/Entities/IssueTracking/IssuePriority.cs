using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A priority issues of a project can be given; one is the default.
/// </summary>
public class IssuePriority : IKeyEntity, IProjectRelatedEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string DisplayName { get; set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; }
}
