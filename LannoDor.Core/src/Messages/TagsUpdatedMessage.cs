/*
 * Messenger message carrying the id of a project, set by the constructor and settable afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class TagsUpdatedMessage : MvxMessage
    {
        public Guid ProjectId { get; set; }

        public TagsUpdatedMessage(object sender, Guid projectId) : base(sender)
        {
            ProjectId = projectId;
        }
    }
}
