/*
 * Messenger message carrying a newly added issue category, set by the constructor and read-only
 * once the message exists.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueCategoryAddedMessage : MvxMessage
    {
        public IssueCategory Category { get; }

        public IssueCategoryAddedMessage(object sender, IssueCategory category) : base(sender)
        {
            Category = category;
        }
    }
}
