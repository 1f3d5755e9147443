/*
 * Messenger message carrying a deleted issue entity, set by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueDeletedMessage : MvxMessage
    {
        public Issue Issue { get; }

        public IssueDeletedMessage(object sender, Issue issue) : base(sender)
        {
            Issue = issue;
        }
    }
}
