using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages
{
    /// <summary>
    /// Announces files removed from an issue.
    /// </summary>
    public class IssueFilesDeletedMessage : MvxMessage
    {
        public Guid IssueId { get; }

        public IssueFile[] Files { get; }

        public IssueFilesDeletedMessage(object sender, Guid issueId, IssueFile[] files) : base(sender)
        {
            IssueId = issueId;
            Files = files;
        }
    }
}
