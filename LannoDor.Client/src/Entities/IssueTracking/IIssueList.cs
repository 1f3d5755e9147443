using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The fields the issue lists (types, categories, locations, custom values) share.
/// </summary>
public interface IIssueList : IKeyEntity, IActiveEntity
{
    Guid ProjectId { get; set; }

    string Title { get; set; }
}
