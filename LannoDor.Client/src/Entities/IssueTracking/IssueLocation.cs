using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A location issues can be placed at.
/// </summary>
public class IssueLocation : IIssueList, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Title { get; set; }

    public bool IsActive { get; set; }
}
