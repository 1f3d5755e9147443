/*
 * Menu view models build their item list once, the first time they become ready, and send every
 * item tap through one command. The built flag is set before the build and cleared if it throws,
 * so a failed build is retried on the next ready call.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels;

public abstract class BaseMenuViewModel : BaseViewModel
{
    public ObservableCollection<MenuItemViewModel> MenuItems { get; } = new ObservableCollection<MenuItemViewModel>();

    public ICommand MenuItemSelected { get; private set; }

    private bool _menuItemsBuilt;

    public sealed override async Task ReadyAsync()
    {
        await base.ReadyAsync();

        if (_menuItemsBuilt)
            return;

        // Setting the flag before awaiting means a second ReadyAsync during the build returns
        // early instead of building again.
        _menuItemsBuilt = true;
        try
        {
            await BuildMenuItemsAsync();
        }
        catch
        {
            _menuItemsBuilt = false;
            throw;
        }
    }

    protected abstract Task BuildMenuItemsAsync();

    protected override void InitCommands()
    {
        base.InitCommands();

        MenuItemSelected = CommandFactory.CreateCommand<MenuItemViewModel>(ExecuteCommand);
    }

    protected void ExecuteCommand(MenuItemViewModel menuItem)
    {
        // The menu closes before the item's command runs.
        if (menuItem.ShouldCloseOnCommand)
        {
            Close(null);
        }

        menuItem.Command?.ExecuteIfPossible(menuItem.CommmandParameter);
    }
}
