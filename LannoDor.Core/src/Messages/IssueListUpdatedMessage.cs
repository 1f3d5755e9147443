using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    /// <summary>
    /// Announces an edited issue type so receivers can refresh its display.
    /// </summary>
    public class IssueListUpdatedMessage : MvxMessage
    {
        public IssueType IssueType { get; }

        /// <summary>
        /// The type's position in the list before the update, or -1 when not given.
        /// </summary>
        public int Index { get; }

        public IssueListUpdatedMessage(object sender, IssueType issueType, int index = -1) : base(sender)
        {
            IssueType = issueType;
            Index = index;
        }
    }
}
