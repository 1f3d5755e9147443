/*
 * Messenger message carrying an updated issue location, assigned once by the constructor and
 * read-only for all subscribers.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages.Issues
{
    public class IssueLocationUpdatedMessage : MvxMessage
    {
        public IssueLocation IssueLocation { get; }

        public IssueLocationUpdatedMessage(object sender, IssueLocation issueLocation) : base(sender)
        {
            IssueLocation = issueLocation;
        }
    }
}
