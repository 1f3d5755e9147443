/*
 * Fills a popover menu with a camera entry and a photo-library entry, plus a file-picker entry on
 * every platform except WPF. Each entry runs the matching command of CallingViewModel, which must
 * be set before the menu is built.
 */
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.PhotosExplorer.Popovers;

public class AddPhotoMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<IAddPhotoMenuCallerViewModel>
{
	public IAddPhotoMenuCallerViewModel CallingViewModel { get; set; }

	protected override Task BuildMenuItemsAsync()
	{
		MenuItems.Add(new MenuItemViewModel
		{
			IconUrl = "res:icon_camera",
			Name = Localize("take_a_photo"),
			Command = CallingViewModel.AddPhotoFromCameraCommand
		});
		MenuItems.Add(new MenuItemViewModel
		{
			IconUrl = "res:icon_photos_search",
			Name = Localize("photo_library"),
			Command = CallingViewModel.AddPhotoFromGalleryCommand
		});
		if (!DeviceInfo.IsWPF())
		{
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_search_folder",
				Name = Localize("choose_files"),
				Command = CallingViewModel.AddPhotoFromFilesCommand
			});
		}
		return Task.CompletedTask;
	}
}
