/*
 * Popup base that closes itself with its Context through CloseCommand or any CloseAllPopups
 * message; that subscription is disposed with Subscriptions.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;

namespace LannoDor.Core.ViewModels.Viewer;

public abstract class BaseClosablePopupViewModel : BaseViewModel
{
    private ICommand _closeCommand;
    public override ICommand CloseCommand
        => _closeCommand ?? (_closeCommand = new MvxCommand(() => Close(Context)));

    public override async Task Initialize()
    {
        await base.Initialize();
        _messenger.Subscribe<CloseAllPopups>(m => Close(Context)).DisposeWith(Subscriptions);
    }
}
