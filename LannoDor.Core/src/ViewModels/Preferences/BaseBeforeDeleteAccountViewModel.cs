/*
 * Shared logic for the screens shown before an account deletion. It keeps the account's ownership
 * and payment method fresh from AccountService and gates ContinueCommand on them. The constructor
 * subscribes to session focus and a timer. Each trigger, while connected, runs
 * RefreshDeletionStatus, which fetches both values concurrently, records a failure flag for each
 * call and finally re-evaluates ContinueCommand. Subclasses supply CanContinue and HowToCancelUrl,
 * and Continue passes the last fetched values to the navigation service to choose the next step.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Preferences;

public abstract class BaseBeforeDeleteAccountViewModel : BaseViewModel
{
    private bool _refreshOwnerFailed;
    private bool _refreshPaymentUsedFailed;

    private bool _isOwner;

    protected UsedPayment _usedPayment;

    public BaseBeforeDeleteAccountViewModel(
        ISessionManager sessionManager
        )
    {
        // Refreshes when the session regains focus and on every PaymentStatusRefreshInterval tick.
        // Focus-lost events (false) are dropped, and all triggers are dropped while offline.
        this.Observe(
            sessionManager
                .GetAndObserveHasFocus()
                .Where(hasFocus => hasFocus)
                .Merge(
                    Observable
                        .Interval(Constants.DeleteAccount.PaymentStatusRefreshInterval)
                        .Select(_ => true)
                )
                .Where(shouldRefresh => shouldRefresh && IsConnected),
            _ => RefreshDeletionStatus().FireAndForget()
        );
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        ContinueCommand = CommandFactory.CreateAsyncCommand(Continue, () => IsValid && CanContinue);

        HowToCancelCommand = CommandFactory.CreateCommand(GoToCancelArticle);
        DismissCommand = CommandFactory.CreateAsyncCommand(Dismiss);
    }

    public async Task RefreshDeletionStatus()
    {
        if (!IsConnected)
        {
            return;
        }

        // Both fetches run at the same time, and each catches failures of its own AccountService
        // call. The finally step makes the UI re-query IsValid && CanContinue with the new values.
        await Task.WhenAll(RefreshPaymentUsed(), RefreshIsOwner())
            .Safe(onFinally: () => ContinueCommand.RaiseCanExecuteChanged());
    }

    private async Task RefreshPaymentUsed()
    {
        try
        {
            _usedPayment = await AccountService.GetPaymentUsed();
            _refreshPaymentUsedFailed = false;
        }
        catch
        {
            // A failure keeps the previous value but sets the flag. That makes IsValid false and
            // disables Continue until a later refresh succeeds.
            _refreshPaymentUsedFailed = true;
            await ShowGenericErrorMessage();
        }
    }

    private async Task RefreshIsOwner()
    {
        try
        {
            _isOwner = await AccountService.IsOwner();
            _refreshOwnerFailed = false;
        }
        catch
        {
            _refreshOwnerFailed = true;
            await ShowGenericErrorMessage();
        }
    }

    protected virtual async Task Continue()
    {
        if (!IsConnected)
        {
            await ShowConnectionRequiredMessage(Localize("connectivity_errror_message_delete_account"));

            return;
        }

        // && binds tighter than ||. A TransferOwnerViewModel continues only when the user accepts
        // the alert, while every other subclass continues without it.
        var shouldContinue = this is TransferOwnerViewModel
                && await GetConfirmationToContinue()
            || this is not TransferOwnerViewModel;

        if (shouldContinue)
        {
            NavigationService.GoToNextDeleteAccountStep(_isOwner, _usedPayment);
        }
    }

    private Task<bool> GetConfirmationToContinue() => AsyncAlert.ShowSystem(
        Localize("transfer_owner_alert_title"),
        Localize("transfer_owner_alert_message"),
        Localize("transfer_owner_alert_Continue"),
        Localize("transfer_owner_alert_Cancel")
    );

    private void GoToCancelArticle() => DeviceInfo.OpenUrl(HowToCancelUrl);

    private Task Dismiss() => CloseAllModal();

    public abstract bool CanContinue { get; }

    public abstract string HowToCancelUrl { get; protected set; }

    public bool IsValid => !_refreshOwnerFailed && !_refreshPaymentUsedFailed;

    public ICommand ContinueCommand { get; private set; }
    public ICommand HowToCancelCommand { get; private set; }
    public ICommand DismissCommand { get; private set; }
}
