/*
 * Builds the jump-to popover for a workflow's detail page from the sections the caller reports as
 * available. Each section flag set in AvailableSections yields one entry. All entries run the same
 * JumpToCommand with that single section as the parameter, so they differ only by parameter, label
 * and icon. The entries for comments, photos, documents and files put the current item count in
 * their label.
 */
using System.Threading.Tasks;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.ViewModels.Workflows.Popovers
{
    public class WorkflowJumpToMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<WorkflowDetailViewModel>
    {
        public WorkflowDetailViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            // AvailableSections is a flags value and each check below is independent, so entries
            // always come out in this fixed order whatever flags are set. For example, Comments |
            // General gives General first and then Comments.
            var sections = CallingViewModel.AvailableSections;

            if (sections.HasFlag(WorkflowSection.General))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_general_info",
                    Name = Localize("WorkflowGroup_General"),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.General,
                });
            }
            if (sections.HasFlag(WorkflowSection.Description))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_description",
                    Name = Localize("WorkflowGroup_Description"),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.Description,
                });
            }
            // The divider below Additional info is hidden, which removes the line between the
            // plain sections and the counted ones that follow, whenever this section is present.
            if (sections.HasFlag(WorkflowSection.AdditionalInfo))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_additional_info",
                    Name = Localize("WorkflowGroup_AdditionalInformation"),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.AdditionalInfo,
                    HideDividerBelow = true,
                });
            }
            // The count is read once, when the menu is built; with 3 comments, LocalizeFormat
            // receives 3. Workflow.Comments must be non-null whenever this flag is set.
            if (sections.HasFlag(WorkflowSection.Comments))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_comments",
                    Name = LocalizeFormat("workflow_comment_jump_to", CallingViewModel.Workflow.Comments.Count),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.Comments,
                });
            }
            // Photos, documents and files follow the same pattern: each reads its collection's
            // Count, so that collection must be non-null whenever its flag is set.
            if (sections.HasFlag(WorkflowSection.Photos))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_camera",
                    Name = LocalizeFormat("worflow_photos_jump_to", CallingViewModel.Workflow.Photos.Count),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.Photos,
                });
            }
            if (sections.HasFlag(WorkflowSection.Documents))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_documents",
                    Name = LocalizeFormat("documents_section_title", CallingViewModel.Workflow.Documents.Count),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.Documents,
                });
            }
            if (sections.HasFlag(WorkflowSection.Files))
            {
                MenuItems.Add(new MenuItemViewModel()
                {
                    IconUrl = "res:icon_attached_files",
                    Name = LocalizeFormat("workflow_files_jump_to", CallingViewModel.Workflow.Files.Count),
                    Command = CallingViewModel.JumpToCommand,
                    CommmandParameter = WorkflowSection.Files,
                });
            }

            return Task.CompletedTask;
        }
    }
}
