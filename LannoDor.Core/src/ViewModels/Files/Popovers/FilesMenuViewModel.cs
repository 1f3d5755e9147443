/*
 * Builds the file context menu with open-with, download and delete entries. Each entry runs a
 * command taken from the calling view model, and delete is flagged as destructive.
 */
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.Files.Popovers;

public class FilesMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<IFilesMenuCallerViewModel>
{
    public IFilesMenuCallerViewModel CallingViewModel { get; set; }

    /// <summary>
    /// CallingViewModel must be set before this runs, because every item reads its command from it.
    /// </summary>
    protected override Task BuildMenuItemsAsync()
    {
        MenuItems.Add(new MenuItemViewModel
        {
            Name = Localize("file_open_with"),
            IconUrl = @"res:icon_open_in",
            Command = CallingViewModel.OpenWithCommand
        });

        MenuItems.Add(new MenuItemViewModel
        {
            Name = Localize("file_download"),
            Command = CallingViewModel.DownloadCommand
        });

        MenuItems.Add(new MenuItemViewModel
        {
            Name = Localize("delete"),
            Command = CallingViewModel.DeleteFileCommand,
            IsDestructive = true
        });

        return Task.CompletedTask;
    }
}
