/*
 * Deletes the user's account after checking that the device is online, signs the user out, and
 * then moves to the account-deleted screen, passing along the owner flag it was given.
 */
using System.Windows.Input;
using LannoDor.Client;
using LannoDor.Core.Bundles;
using ViewModels;

namespace LannoDor.Core.ViewModels.Preferences;

public class DeleteAccountViewModel : BaseViewModel<bool>
{
    public ICommand DeleteCommand { get; private set; }

    public bool IsOwner { get; private set; }


    protected override void InitCommands()
    {
        base.InitCommands();
        DeleteCommand = CommandFactory.CreateAsyncCommand(DeleteAccount);
    }

    private async Task DeleteAccount()
    {
        // The connectivity check runs before any progress indicator so that the offline message
        // can show right away.
        if (!IsConnected)
        {
            await ShowConnectionRequiredMessage(Localize(AppStrings.Connectivity_errror_message_delete_account));
            return;
        }
        
        using (Progress(true))
        {
            var result = await AccountService.DeleteAccount();
            // On failure the user stays signed in on this page and sees the generic error.
            if (!result)
            {
                await ShowGenericErrorMessage();
                return;
            }

            await _authorizationServerService.SignOut();
        }

        // Navigation happens after the progress scope has been disposed, so the indicator is gone
        // first.
        ShowViewModel<AccountDeletedViewModel, bool>(IsOwner);
    }

    public override void Prepare(bool parameter)
    {
        IsOwner = parameter;
    }
}
