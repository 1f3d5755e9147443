/*
 * Builds a one-entry popover on the detail page that shares the history link and passes the menu
 * button as the command parameter.
 */
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class WorkflowHistoryMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowDetailViewModel>
    {
        public WorkflowDetailViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            // Workflow and its WorkflowType must be non-null here, because the label formats in
            // the singular type name.
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = string.Format(Localize("workflow_history_share_history_link"), CallingViewModel.Workflow.WorkflowType.NameSingular),
                Command = CallingViewModel.ShareHistoryLinkCommand,
                CommmandParameter = CallingViewModel.WorkflowMenuButton,
            });

            return Task.CompletedTask;
        }
    }
}
