/*
 * Messenger message carrying an updated issue entity, set by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueUpdatedMessage : MvxMessage
    {
        public Issue Issue { get; }

        public IssueUpdatedMessage(object sender, Issue issue) : base(sender)
        {
            Issue = issue;
        }
    }
}
