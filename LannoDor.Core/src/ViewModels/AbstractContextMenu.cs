/*
 * Base for context menus that hold a selected item and the view model that opened the menu. The
 * subclass's InitMenuItems builds the items once. Choosing an item closes the menu and then runs
 * that item's action.
 */
namespace LannoDor.Core.ViewModels
{
    using LannoDor.Core.ViewModels.Browse;

    using MvvmCross.Commands;

    using System.Collections.Generic;

    public abstract class AbstractContextMenu<TCallingViewModel, TContextMenuData> : BaseViewModel, IHasCallingViewModel<TCallingViewModel>, IContextMenuData<TContextMenuData>
        where TCallingViewModel : BaseViewModel
        where TContextMenuData : SelectableItemViewModel
    {
        private TContextMenuData _value;
        private IList<ContextMenuItem> _menuItems;
        private IMvxCommand _menuItemSelected;

        public TCallingViewModel CallingViewModel { get; set; }

        public TContextMenuData Value
        {
            get { return _value; }
            set
            {
                SetProperty(ref _value, value);
                // Raised so that views re-read MenuItems, which depends on whether Value is set.
                RaisePropertyChanged(() => MenuItems);
            }
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            Value = null;
            CallingViewModel = null;
        }

        protected abstract IList<ContextMenuItem> InitMenuItems();

        public IList<ContextMenuItem> MenuItems
        {
            get
            {
                // Returns null only while nothing is cached and Value is null. Once built, the
                // list is reused even after Value changes or is cleared.
                if (_menuItems == null && Value == null)
                    return null;
                else
                    return _menuItems ?? (_menuItems = InitMenuItems());
            }
        }

        public IMvxCommand MenuItemSelected => _menuItemSelected ?? (_menuItemSelected =
          new MvxAsyncCommand<ContextMenuItem>(
            async (sender) =>
            {
              // Both are read before Close, because ViewWillDisappear sets them to null and the
              // action still needs them.
              var callingViewModel = CallingViewModel;
              var value = Value;
              await NavigationService.Close(this);
              sender.Action(callingViewModel, value);
            }));
    }
}
