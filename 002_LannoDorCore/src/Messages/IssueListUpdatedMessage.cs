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

        public IssueListUpdatedMessage(object sender, IssueType issueType) : base(sender)
        {
            IssueType = issueType;
        }
    }
}
