/*
 * Builds the popover for one workflow in a list, with open, share and PDF export entries in that
 * order. Each entry runs a command on the calling WorkflowViewModel. MenuItems is filled
 * synchronously and a completed task is returned.
 */
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class WorkflowItemMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowViewModel>
    {
        public WorkflowViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("hyperlink_popup_button"),
                Command = CallingViewModel.OpenWorkflowCommand,
            });

            // Share is the only entry that passes a command parameter, which is the workflow's
            // menu button.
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

            return Task.CompletedTask;
        }
    }
}
