using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    /// <summary>
    /// Announces a deleted issue type with the position it had in the list.
    /// </summary>
    public class IssueListRemovedMessage : MvxMessage
    {
        public IssueType IssueType { get; }

        public int Index { get; }

        public IssueListRemovedMessage(object sender, IssueType issueType, int index) : base(sender)
        {
            IssueType = issueType;
            Index = index;
        }
    }
}
