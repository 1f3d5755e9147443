/*
 * Messenger message carrying a project id and an array of issue item view models; the constructor
 * sets both, and both stay publicly settable afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.IssueTracking;
using System;

namespace LannoDor.Core.Messages
{
    public class IssuesUpdatedMessage : MvxMessage
    {
        public Guid ProjectId { get; set; }
        public IssueItemViewModel[] Issues { get; set; }

        public IssuesUpdatedMessage(object sender, Guid projectId, IssueItemViewModel[] issues) : base(sender)
        {
            ProjectId = projectId;
            Issues = issues;
        }
    }
}
