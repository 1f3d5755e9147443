using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A custom field of the project's issues.
/// </summary>
public class IssueCustomField : IKeyEntity, IProjectRelatedEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Title { get; set; }

    public int Order { get; set; }

    public bool IsActive { get; set; }
}
