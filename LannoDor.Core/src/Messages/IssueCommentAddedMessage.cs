/*
 * Messenger message pairing the id of an issue with a comment added to it; the constructor sets
 * both values, and they are read-only afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;
using System;

namespace LannoDor.Core.Messages
{
    public class IssueCommentAddedMessage : MvxMessage
    {
        public Guid IssueId { get; }

        public IssueComment Comment { get; }

        public IssueCommentAddedMessage(object sender, Guid issueId, IssueComment comment) : base(sender)
        {
            IssueId = issueId;
            Comment = comment;
        }
    }
}
