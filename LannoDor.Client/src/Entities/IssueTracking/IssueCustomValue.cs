using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// One value a custom field can take.
/// </summary>
public class IssueCustomValue : IIssueList, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid FieldId { get; set; }

    public string Title { get; set; }

    public bool IsActive { get; set; }
}
