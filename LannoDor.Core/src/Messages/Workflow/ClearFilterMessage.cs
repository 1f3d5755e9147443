/*
 * Messenger message carrying the id of the selected filter, set by the constructor and settable
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages.Workflow
{
    public class ClearFilterMessage : MvxMessage
    {
        public Guid SelectedFilterId { get; set; }

        public ClearFilterMessage(object sender, Guid selectedFilterId) : base(sender)
        {
            SelectedFilterId = selectedFilterId;
        }
    }
}
