/*
 * Messenger message carrying the issue type of a newly added list, set by the constructor and
 * read-only afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueListAddedMessage : MvxMessage
    {
        public IssueType IssueType { get; }

        public IssueListAddedMessage(object sender, IssueType issueType) : base(sender)
        {
            IssueType = issueType;
        }
    }
}
