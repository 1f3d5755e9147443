using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A category of the project's issues; its acronym prefixes issue numbers.
/// </summary>
public class IssueCategory : IIssueList, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Acronym { get; set; }

    public string Title { get; set; }

    public bool IsProhibited { get; set; }

    public bool IsActive { get; set; }
}
