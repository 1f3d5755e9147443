/*
 * Builds the popover for a pin on a workflow: one entry goes to the document at that pin and the
 * other deletes the pin. Both run commands on the calling WorkflowViewModel.
 */
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class WorkflowPinMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowViewModel>
    {
        public WorkflowViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("workflow_pin_navigate_to_document"),
                Command = CallingViewModel.NavigateToDocumentAtPinCommand,
            });

            // IsDestructive marks the delete entry, which sets it apart from the navigate entry.
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("workflow_pin_delete"),
                Command = CallingViewModel.DeletePinCommand,
                IsDestructive = true,
            });

            return Task.CompletedTask;
        }
    }
}
