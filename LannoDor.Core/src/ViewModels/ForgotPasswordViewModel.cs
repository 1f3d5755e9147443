/*
 * Collects an email address for a password reset, with the submit command enabled only while the
 * text passes IsEmailAddress. Prepare prefills the address. Submit checks connectivity, starts the
 * reset request without awaiting it, and opens the confirmation screen with the address. Going
 * back returns to the login screen with the email, and a language change re-raises every property
 * so localized text refreshes.
 */
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using System.Windows.Input;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels;

public class ForgotPasswordViewModel : BaseViewModel<string>
{
    private string _email;
    private readonly ICookiesAuthenticationService _cookiesAuthenticationService;

    public string Email
    {
        get { return _email; }
        set
        {
            // Only a real change re-evaluates CanSubmit.
            if (SetProperty(ref _email, value))
                SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand SubmitCommand { get; private set; }
    public ICommand NavigateBackCommand { get; private set; }

    public ForgotPasswordViewModel(ICookiesAuthenticationService cookiesAuthenticationService, ResourceSyncService resourceSyncService)
    {
        _cookiesAuthenticationService = cookiesAuthenticationService;
        Observe(resourceSyncService.ObserveLanguage(),_ => RaiseAllPropertiesChanged());
    }

    public override void Prepare(string parameter)
    {
        Email = parameter;
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        SubmitCommand = CommandFactory.CreateAsyncCommand(Submit, CanSubmit);
        NavigateBackCommand = CommandFactory.CreateCommand(NavigateBack);
    }

    private async Task Submit()
    {
        if (!ConnectivityService.IsConnected)
        {
            // When offline, an alert is shown and no request is sent.
            await Mvx.IoCProvider.Resolve<IAsyncAlert>().ShowSystem(Localize("connectivity_error_title"), Localize("connectivity_error_message_forgotpassword"), Localize("ok"));
            return;
        }

        // Not awaited, so the confirmation screen opens whatever the request's outcome.
        _cookiesAuthenticationService.RequestForgottenPassword(Email).FireAndForget();
        ShowViewModel<PasswordResetEmailSentViewModel, string>(Email);
    }

    private bool CanSubmit() => Email != null && Email.IsEmailAddress();

    /// <summary>
    /// Passes the typed email back so the login screen can reuse it.
    /// </summary>
    protected virtual void NavigateBack() => this.PopToViewModelOrShowOnTop<LoginViewModel>(new { email = Email });
}
