/*
 * Messenger message carrying a newly added issue model, set by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueAddedMessage : MvxMessage
    {
        public IssueModel Issue { get; }

        public IssueAddedMessage(object sender, IssueModel issue) : base(sender)
        {
            Issue = issue;
        }
    }
}
