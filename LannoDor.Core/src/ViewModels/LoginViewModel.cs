/*
 * Backs the sign-in screen: it takes the email and authorization server from navigation, signs in
 * with a password or with biometrics, and then opens the home screen or shows an error. Commands
 * are built in InitCommands, and property setters re-query them so buttons enable and disable as
 * the user types. StartAsync runs base start-up alongside an optional biometric attempt, which
 * uses the saved password. Manual login picks online or offline sign-in by connectivity. Both
 * paths end in HandleSignInResult, which is the only place that navigates home or sets
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels
{
    /// <summary>
    /// Sign-in screen. One of the Prepare overloads must run before StartAsync, because StartAsync
    /// reads Email and AuthorizationServer (looked up by Email when the legacy overload ran).
    /// </summary>
    public class LoginViewModel : BaseViewModel<AuthNavModel>
    {
        private readonly IBiometricAuthenticationService _biometricService;

        private bool _canEditEmail;
        public bool CanEditEmail
        {
            get => _canEditEmail;
            private set
            {
                // Back navigation is allowed only when the email is not editable, so a change here
                // must re-query the back command.
                if (SetProperty(ref _canEditEmail, value))
                    NavigateBackCommand.RaiseCanExecuteChanged();
            }
        }
        private string _email;
        public string Email
        {
            get => _email;
            set
            {
                // Any edit re-checks whether login is possible and hides a stale error from an
                // earlier attempt.
                if (SetProperty(ref _email, value))
                {
                    this.LoginCommand.RaiseCanExecuteChanged();
                    ClearErrorMessage();
                }
            }
        }
        public AuthorizationServer AuthorizationServer { get; set; }
        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                // Same re-check and error reset as Email, because CanLogin depends on both fields.
                if (SetProperty(ref _password, value))
                {
                    LoginCommand.RaiseCanExecuteChanged();
                    ClearErrorMessage();
                }
            }
        }
        private bool _isPasswordVisible;
        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set { SetProperty(ref _isPasswordVisible, value); }
        }

        private string _errorMessage;
        public bool ErrorMessageVisible => !string.IsNullOrEmpty(_errorMessage);
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                // ErrorMessageVisible is derived from the field, so it gets its own notification
                // whenever the message changes.
                if (SetProperty(ref _errorMessage, value))
                {
                    RaisePropertyChanged(() => ErrorMessageVisible);
                }
            }
        }
        public ICommand TogglePasswordVisibilityCommand { get; private set; }
        public ICommand ForgotPasswordCommand { get; private set; }
        public ICommand NavigateBackCommand { get; private set; }
        public ICommand LoginCommand { get; private set; }

        /// <summary>
        /// Fills the localized template with the platform's biometric description and is read fresh
        /// on each access, so it follows language changes.
        /// </summary>
        public string FailedBiometricLoginMessage => string.Format(Localize("login_biometric_error_message"), _biometricService.GetLocalizedBiometricDescription());
        public LoginViewModel(ResourceSyncService resourceSyncService, IBiometricAuthenticationService biometricService)
        {
            _biometricService = biometricService;
            // Re-raising every property after a language change makes bindings re-read localized
            // text such as FailedBiometricLoginMessage.
            Observe(resourceSyncService.ObserveLanguage(), _ => RaiseAllPropertiesChanged());
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            Email = parameter.Get("email");
            // An email that arrives empty or whitespace must be typed by the user, which also
            // disables back navigation.
            CanEditEmail = string.IsNullOrWhiteSpace(Email);
        }

        public override void Prepare(AuthNavModel authInfo)
        {
            Email = authInfo.Email;
            CanEditEmail = string.IsNullOrWhiteSpace(Email);
            // Takes the first server, so Servers must hold at least one entry or indexing throws.
            AuthorizationServer = authInfo.Servers[0];
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            TogglePasswordVisibilityCommand = CommandFactory.CreateCommand(() => { IsPasswordVisible = !IsPasswordVisible; });
            ForgotPasswordCommand = CommandFactory.CreateCommand(ShowForgotPassword);
            NavigateBackCommand = CommandFactory.CreateCommand(NavigateBack, CanNavigateBack);
            LoginCommand = CommandFactory.CreateAsyncCommand(Login, CanLogin);
        }

        private void NavigateBack()
        {
            PreventSavePasswordPrompt();
            // Returns to the email selection screen with the current email, flagged as a back
            // navigation.
            this.PopToViewModelOrShowOnTop<EmailSelectionViewModel>(new { email = Email, isNavigatedBack = true });
        }

        private void ShowForgotPassword()
        {
            PreventSavePasswordPrompt();
            ShowViewModel<ForgotPasswordViewModel, string>(Email);
        }

        private void PreventSavePasswordPrompt()
        {
            // Clears the typed password before leaving the screen; through the Password setter
            // this also resets the error and re-checks LoginCommand.
            Password = null;
        }

        public override async Task StartAsync()
        {
            // Base start-up is started right away and awaited together with the biometric attempt
            // at the end.
            var tasks = new List<Task> { base.StartAsync() };

            // The legacy Prepare carries only the email, so the server is looked up for it, as the
            // server selection screen does when it is given none.
            AuthorizationServer ??= (await _authorizationServerService.GetAuthorizationServers(Email))?.FirstOrDefault();
            var account = await AccountService.GetAccount(Email);
            // Biometric sign-in is offered only for cookie-based servers and only when biometrics
            // are set up for this account.
            if (AuthorizationServer.UsesCookies && await _biometricService.IsBiometricLoginSetupForUser(account))
            {
                // The async lambda makes ContinueWith return a nested task, and Unwrap lets
                // WhenAll wait for the sign-in that follows, not just the prompt.
                tasks.Add(_biometricService.AuthenticateWithBiometrics().ContinueWith(async t =>
                {
                    bool success = await t;
                    if (success)
                    {
                        await LoginWithBiometrics();
                    }
                    else
                    {
                        HandleSignInResult(false, FailedBiometricLoginMessage);
                    }
                }).Unwrap());
            }
            await Task.WhenAll(tasks);
        }
        private async Task LoginWithBiometrics()
        {
            bool isSignedIn = await _authorizationServerService.SignInWithSavedPassword(AuthorizationServer, Email);
            HandleSignInResult(isSignedIn, FailedBiometricLoginMessage);
        }
        private async Task Login()
        {
            using (Progress(true, true, "progress_loading", null))
            {
                // With a connection the credentials go to SignIn, otherwise to SignInOffline;
                // disposing the progress scope ends the indicator even if sign-in throws.
                bool isSignedIn = ConnectivityService.IsConnected
                    ? await _authorizationServerService.SignIn(AuthorizationServer, Email, Password)
                    : await _authorizationServerService.SignInOffline(AuthorizationServer, Email, Password);

                HandleSignInResult(isSignedIn);
            }
        }

        private void HandleSignInResult(bool isSignedIn, string errorMessage = null)
        {
            if (isSignedIn)
            {
                // Success clears the navigation stack, so back does not return to sign-in.
                ShowViewModelAndClearTop<HomeViewModel>(null, new { isFromNewLogin = true });
            }
            else
            {
                // Callers without their own message, such as password login, get the generic
                // localized email error.
                errorMessage ??= Localize("login_email_error_message");
                ErrorMessage = errorMessage;
            }
        }
        public bool CanNavigateBack()
        {
            return !CanEditEmail;
        }
        private bool CanLogin()
        {
            return !String.IsNullOrWhiteSpace(Email) && !String.IsNullOrWhiteSpace(Password) && Email.IsEmailAddress();
        }

        private void ClearErrorMessage()
        {
            ErrorMessage = null;
        }
    }
}
