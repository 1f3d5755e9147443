/*
 * Messenger message with no payload of its own; IssueItemViewModel casts the sender with as,
 * giving null when the sender is another type.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Messages.Issues
{
    public class IssueOpenDocumentMessage : MvxMessage
    {
        public IssueItemViewModel IssueItemViewModel => base.Sender as IssueItemViewModel;

        public IssueOpenDocumentMessage(object sender) : base(sender)
        {
        }
    }
}
