/*
 * Messenger message carrying an updated issue category, set by the constructor and read-only once
 * the message exists.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    public class IssueCategoryUpdatedMessage : MvxMessage
    {
        public IssueCategory Category { get; }

        public IssueCategoryUpdatedMessage(object sender, IssueCategory category) : base(sender)
        {
            Category = category;
        }
    }
}
