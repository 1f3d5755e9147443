using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A comment on an issue.
/// </summary>
public class IssueComment : IProjectRelatedEntity
{
    /// <summary>
    /// The local row key; comments have no id of their own.
    /// </summary>
    [PrimaryKey, AutoIncrement, Newtonsoft.Json.JsonIgnore]
    public int LocalId { get; set; }

    public Guid ProjectId { get; set; }

    public Guid IssueId { get; set; }

    public string Comment { get; set; }

    public Guid CreatedBy { get; set; }

    public DateTimeOffset Date { get; set; }

    public bool IsSolution { get; set; }
}
