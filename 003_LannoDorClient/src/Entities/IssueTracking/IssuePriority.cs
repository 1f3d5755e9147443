using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

public class IssuePriority : IKeyEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public string DisplayName { get; set; }

    public bool IsDefault { get; set; }
}
