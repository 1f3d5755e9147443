using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// An issue list (type) of the project.
/// </summary>
public class IssueType : IIssueList, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Title { get; set; }

    public bool IsActive { get; set; }
}
