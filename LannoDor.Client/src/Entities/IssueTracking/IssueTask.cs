using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A task of an issue, assigned to one user.
/// </summary>
public class IssueTask : IKeyEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public string Description { get; set; }

    public Guid? AssigneeId { get; set; }

    public IssueStatus Status { get; set; }
}
