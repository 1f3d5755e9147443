/*
 * Builds the create-workflow popover for the workflows screen. BuildMenuItemsAsync appends four
 * entries in order: a create entry wired to the caller's command, a header, then camera and
 * photo-library entries. The work is synchronous, so the method returns a completed task.
 */
using System.Threading.Tasks;
using Extensions;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class CreateWorkflowMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowsViewModel>
    {
        public WorkflowsViewModel CallingViewModel { get; set; }

        /// <summary>
        /// CallingViewModel must be set before this runs, because the first entry reads its
        /// WorkflowType, CreateWorkflowCommand and CreateWorkflowMenuButton.
        /// </summary>
        protected override Task BuildMenuItemsAsync()
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                IconUrl = "res:icon_listview",
                Name = string.Format(TextProvider.GetText("workflow_create_workflow_message"), CallingViewModel.WorkflowType.NamePlural),
                Command = CallingViewModel.CreateWorkflowCommand,
                CommmandParameter = CallingViewModel.CreateWorkflowMenuButton
            });

            // This is the header entry; with ShouldCloseOnCommand set to false, tapping it does
            // not close the popover.
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("workflow_create_workflow_menu"),
                HideDividerBelow = true,
                ShouldCloseOnCommand = false,
                IsHeader = true,
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                IconUrl = "res:icon_camera",
                Name = Localize("take_a_photo"),
                HideDividerBelow = true,
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                IconUrl = "res:icon_photos_search",
                Name = Localize("photo_library"),
                HideDividerBelow = true,
            });

            return Task.CompletedTask;
        }
    }
}
