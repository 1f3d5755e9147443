/*
 * Messenger message naming a workflow section; ShouldFocus defaults to false when omitted, and
 * both values are read-only once the constructor sets them.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.Messages
{
    public class WorkflowScrollToMessage : MvxMessage
    {
        public WorkflowSection Section { get; }
        public bool ShouldFocus { get; }

        public WorkflowScrollToMessage(object sender, WorkflowSection section, bool shouldFocus = false) : base(sender)
        {
            Section = section;
            ShouldFocus = shouldFocus;
        }
    }
}
