using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A file attached to an issue.
/// </summary>
public class IssueFile : Shared.File, IActiveEntity
{
    public Guid IssueId { get; set; }

    public bool IsActive { get; set; }

    public Guid UploadedBy { get; set; }

    public DateTimeOffset? UploadedOn { get; set; }
}
