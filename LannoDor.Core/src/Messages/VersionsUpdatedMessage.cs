/*
 * Messenger message carrying the id of a project, set by the constructor and settable afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class VersionsUpdatedMessage : MvxMessage
    {
        public Guid ProjectId { get; set; }

        public VersionsUpdatedMessage(object sender, Guid projectId) : base(sender)
        {
            ProjectId = projectId;
        }
    }
}
