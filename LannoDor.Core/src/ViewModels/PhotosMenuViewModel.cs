/*
 * Builds a three-item photo menu (edit, download, delete) whose entries run commands owned by the
 * calling view model.
 */
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.PhotosExplorer;

namespace LannoDor.Core.ViewModels
{
    public class PhotosMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<IPhotoMenuViewModel>
    {
        /// <summary>
        /// Must be set before BuildMenuItemsAsync runs, which reads its commands; a null caller
        /// throws there.
        /// </summary>
        public IPhotoMenuViewModel CallingViewModel { get; set; }

        protected override Task BuildMenuItemsAsync()
        {
            this.MenuItems.Add(new MenuItemViewModel { Name = this.Localize("edit"), Command = this.CallingViewModel.EditPhotoCommand });
            // The download item also passes the caller's DownloadParameter as its command
            // parameter.
            this.MenuItems.Add(new MenuItemViewModel { Name = this.Localize("download_dialog_title"), Command = this.CallingViewModel.DownloadPhotoCommand, CommmandParameter = this.CallingViewModel.DownloadParameter });
            // IsDestructive flags the delete entry as a destructive action.
            this.MenuItems.Add(new MenuItemViewModel { Name = this.Localize("delete"), IsDestructive = true, Command = this.CallingViewModel.DeletePhotoCommand });

            return Task.CompletedTask;
        }
    }
}
