/*
 * Messenger message turning a raw tab index into WorkflowTabs: index 0 gives the enum's zero
 * value, while every other index, negatives included, gives value 1.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Enums.Workflow;

namespace LannoDor.Core.Messages
{
    public class TabIndexChangedMessage : MvxMessage
    {
        public WorkflowTabs SelectedTab { get; private set; }

        public TabIndexChangedMessage(object sender, int selectedIndex) : base(sender)
        {
            SelectedTab = (WorkflowTabs)(selectedIndex == 0 ? 0 : 1);
        }
    }
}
