
/*
 * Carries a completion comment and the ids of attached photos.
 */
namespace LannoDor.Core.ViewModels.IssueTracking.Models;

public class IssueCompletionInfo
{
    public string Comment { get; set; }

    public IList<Guid> PhotoIds { get; set; }
}
