using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A photo of an issue as stored locally.
/// </summary>
public class IssuePhoto : Photo, IProjectRelatedEntity
{
    [PrimaryKey]
    public new Guid Id { get => base.Id; set => base.Id = value; }

    public Guid ProjectId { get; set; }

    public Guid IssueId { get; set; }
}
