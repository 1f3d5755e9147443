/*
 * Wraps an issue comment for display: its text, date and solution flag go to the shared comment
 * item, and it adds whether the viewer owns it.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Shared;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueCommentItemViewModel : CommentItemViewModel
{
    public IssueCommentItemViewModel(IssueComment issueComment, string username, bool isOwner)
        : base(issueComment.Comment, issueComment.Date, username, issueComment.IsSolution)
    {
        IsOwner = isOwner;
    }

    public bool IsOwner { get; set; }
}
