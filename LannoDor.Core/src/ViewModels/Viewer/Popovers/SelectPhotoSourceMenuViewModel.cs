/*
 * Two-entry menu popover for choosing where photos come from. StartAsync adds a library entry and
 * a camera entry. Each entry's action closes the menu and then forwards to the calling photo view
 * model's SelectPhotos or TakePhotos command.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class SelectPhotoSourceMenuViewModel : BaseViewModel, IHasCallingViewModel<BasePhotoViewModel>
    {
        private ICommand? _menuItemSelected;

        public override async Task StartAsync()
        {
            await base.StartAsync();

            // Entries are appended after the base start completes, with the library entry first;
            // their names come from localized keys.
            MenuItems.Add(new MenuItem
            {
                Name = Localize("selectphoto_fromlibrary"),
                Action = () => SelectPhotos()
            });
            MenuItems.Add(new MenuItem
            {
                Name = Localize("selectphoto_newphoto"),
                Action = () => TakePhotos()
            });
        }

        public BasePhotoViewModel? CallingViewModel { get; set; }

        private ObservableCollection<MenuItem> _menuItems = new();
        public ObservableCollection<MenuItem> MenuItems
        {
            get => _menuItems;
            set => SetProperty(ref _menuItems, value);
        }

        /// <summary>
        /// The selected item's own Action does the work, so new entries need no change here.
        /// </summary>
        public ICommand MenuItemSelected => _menuItemSelected ??= new MvxCommand<MenuItem>(item => item.Action.Invoke());

        public void SelectPhotos()
        {
            // The menu closes before the caller's command runs; with no caller attached, only the
            // close happens.
            NavigationService.Close(this);
            CallingViewModel?.SelectPhotos.ExecuteIfPossible();
        }
        
        public void TakePhotos()
        {
            NavigationService.Close(this);
            CallingViewModel?.TakePhotos.ExecuteIfPossible();
        }
    }
}
