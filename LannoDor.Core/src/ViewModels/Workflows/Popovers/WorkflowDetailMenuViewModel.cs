/*
 * Builds the popover on a workflow's detail page, in this order: share, PDF export, collapse all
 * and expand all. Each entry runs a command on the calling WorkflowDetailViewModel. MenuItems is
 * filled synchronously and a completed task is returned.
 */
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class WorkflowDetailMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowDetailViewModel>
    {
        public WorkflowDetailViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("share"),
                Command = CallingViewModel.ShareLinkCommand,
                CommmandParameter = CallingViewModel.WorkflowMenuButton,
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("daily_report_generate_pdf"),
                Command = CallingViewModel.ExportPdfCommand,
            });

            // Collapse and expand both run ExpandCollapseAllCommand, and only the boolean
            // parameter differs: false collapses and true expands. The divider below collapse is
            // hidden, so no line separates the pair.
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("workflow_collapse_all"),
                HideDividerBelow = true,
                Command = CallingViewModel.ExpandCollapseAllCommand,
                CommmandParameter = false, // Collapse
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("workflow_expand_all"),
                Command = CallingViewModel.ExpandCollapseAllCommand,
                CommmandParameter = true, // Expand
            });

            return Task.CompletedTask;
        }
    }
}
