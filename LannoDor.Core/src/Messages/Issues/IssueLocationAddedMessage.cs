/*
 * Messenger message carrying a newly added issue location, assigned once by the constructor and
 * read-only for subscribers.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages.Issues
{
    public class IssueLocationAddedMessage : MvxMessage
    {
        public IssueLocation IssueLocation { get; }

        public IssueLocationAddedMessage(object sender, IssueLocation issueLocation) : base(sender)
        {
            IssueLocation = issueLocation;
        }
    }
}
