/*
 * Messenger message carrying an updated issue custom value, assigned once by the constructor and
 * read-only for every subscriber afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Messages.Issues
{
    public class IssueCustomValueUpdatedMessage : MvxMessage
    {
        public IssueCustomValue IssueCustomValue { get; }

        public IssueCustomValueUpdatedMessage(object sender, IssueCustomValue issueCustomValue) : base(sender)
        {
            IssueCustomValue = issueCustomValue;
        }
    }
}
