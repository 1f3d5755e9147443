/*
 * Holds the locally stored record of one issue change, keyed by Id: who made it, when, which
 * resource it touched, and the values before and after.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// One change of an issue, as the server records it.
/// </summary>
public class IssueHistory : IKeyEntity, IProjectRelatedEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public IssueHistoryEvent Event { get; set; }

    public IssueHistoryResourceType ResourceType { get; set; }

    public Guid? ResourceId { get; set; }

    public Guid ByUserId { get; set; }

    public DateTimeOffset Date { get; set; }

    /// <summary>
    /// OldValue and NewValue are stored as text for every ResourceType.
    /// </summary>
    public string OldValue { get; set; }

    public string NewValue { get; set; }
}
