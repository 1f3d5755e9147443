using LannoDor.Client.Entities.DailyReport;
using SQLite;

namespace LannoDor.Client.Entities.Shared;

/// <summary>
/// A comment on a daily report or a workflow. ProjectUserAuthor is the embedded author, stored
/// only through ProjectUserAuthorId.
/// </summary>
public class Comment : Entity
{
    public string Content { get; set; }

    public ProjectCommentBadge Badge { get; set; }

    public bool Silent { get; set; }

    public Guid ProjectUserAuthorId { get; set; }

    [Ignore]
    public DailyReport.ProjectUser ProjectUserAuthor { get; set; }
}
