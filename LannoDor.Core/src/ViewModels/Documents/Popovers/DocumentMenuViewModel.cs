/*
 * Builds the context menu for a linked document from the flags on CallingViewModel, which must be
 * set before the menu is built. Restricted access gives a single "more info" item and nothing
 * else. Otherwise the menu is edit (only when writable), then share and open or download and
 * open-with (depending on viewer support), then remove (only when writable). Every item sends
 * CallingViewModel.ContextMenuCommand, with a LinkedDocumentAction telling the caller which action
 * was chosen.
 */
using System.Threading.Tasks;
using LannoDor.Core.Enums.Documents;

namespace LannoDor.Core.ViewModels.Documents.Popovers;

public class DocumentMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<IDocumentMenuCallerViewModel>
{
    public IDocumentMenuCallerViewModel CallingViewModel { get; set; }

    protected override Task BuildMenuItemsAsync()
    {
        // Restricted access returns early, so the edit, open, share, download and remove items
        // never appear together with "more info".
        if (CallingViewModel.IsRestrictedAccess)
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("documents_moreinfo"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.MoreInfo,
                HideDividerBelow = false
            });

            return Task.CompletedTask;
        }

        if (!CallingViewModel.IsReadOnly)
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("documents_moreinfo_edit"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Edit,
                HideDividerBelow = false
            });
        }

        // Without viewer support, download takes the place of share. Both branches still send the
        // Open action, under different labels.
        if (CallingViewModel.IsViewerSupported)
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("documents_moreinfo_share"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Share,
                HideDividerBelow = false
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("documents_moreinfo_open"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Open,
                HideDividerBelow = false
            });
        }
        else
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("file_download"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Download,
                HideDividerBelow = false
            });

            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("file_open_with"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Open,
                HideDividerBelow = false
            });
        }

        // Remove is checked last so that the destructive item always sits at the bottom of the
        // menu.
        if (!CallingViewModel.IsReadOnly)
        {
            MenuItems.Add(new MenuItemViewModel()
            {
                Name = Localize("documents_moreinfo_remove"),
                Command = CallingViewModel.ContextMenuCommand,
                CommmandParameter = LinkedDocumentAction.Delete,
                HideDividerBelow = false,
                IsDestructive = true
            });
        }

        return Task.CompletedTask;
    }
}
