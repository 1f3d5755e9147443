/*
 * Changes the signed-in user's password. The three text properties feed CanChangePassword, and
 * each setter re-raises it along with the command's CanExecute, so the button tracks input as the
 * user types. ChangePassword first rejects a mismatched confirmation locally, then calls the
 * authentication service under a progress indicator. On failure it shows the first server field
 * error; on success it signs out and returns to email selection.
 */
using MvvmCross.Commands;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Extensions;
using System.Text.RegularExpressions;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class ChangePasswordViewModel
        : BaseViewModel
    {
        private readonly IAsyncAlert _asyncAlert;
        private readonly ICookiesAuthenticationService _cookiesAuthenticationService;
        private readonly IFeatureService _featureService;

        private string _currentPassword;
        private string _newPassword;
        private string _newPasswordConfirmed;

        /// <summary>
        /// Requires at least one uppercase letter, one lowercase letter, one digit and one non-word
        /// character, 8 to 128 characters in total. Abcdef1! passes; abcdef1! fails because it has
        /// no uppercase letter.
        /// </summary>
        private readonly Regex _passwordRegex = new Regex("^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9])(?=.*\\W).{8,128}$");
        private IMvxCommand _changePassword;

        public ChangePasswordViewModel(IAsyncAlert asyncAlert,
            ICookiesAuthenticationService cookiesAuthenticationService,
            IFeatureService featureService)
        {
            _asyncAlert = asyncAlert;
            _cookiesAuthenticationService = cookiesAuthenticationService;
            _featureService = featureService;
        }

        public string CurrentPassword
        {
            get => _currentPassword;
            set
            {
                SetProperty(ref _currentPassword, value);
                RaisePropertyChanged(() => CanChangePassword);
                // Reading ChangePassword here creates the command if it does not exist yet.
                ChangePassword.RaiseCanExecuteChanged();
            }
        }

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                SetProperty(ref _newPassword, value);
                RaisePropertyChanged(() => ShowPasswordRequirements);
                RaisePropertyChanged(() => CanChangePassword);
                ChangePassword.RaiseCanExecuteChanged();
            }
        }

        public string NewPasswordConfirmed
        {
            get => _newPasswordConfirmed;
            set
            {
                SetProperty(ref _newPasswordConfirmed, value);
                RaisePropertyChanged(() => CanChangePassword);
                ChangePassword.RaiseCanExecuteChanged();
            }
        }

        public IMvxCommand ChangePassword
        {
            get
            {
                return _changePassword ?? (_changePassword = new MvxAsyncCommand(async () =>
                {
                    // The two new passwords are compared with ordinal, case-sensitive equality
                    // before any network call. CanChangePassword does not check that they match.
                    if (!string.Equals(NewPassword, NewPasswordConfirmed))
                    {
                        await _asyncAlert.ShowSystem(Localize("changepassword_title"),
                            Localize("changepassword_notmatchingpassword"),
                            Localize("ok"));
                        return;
                    }

                    using (Progress(false, true, "loading_please_wait"))
                    {
                        var result =
                            await _cookiesAuthenticationService.ChangePassword(CurrentPassword, NewPassword);
                        if (!result.IsSuccessful)
                        {
                            // Takes the first FieldErrors entry and that entry's first message.
                            // With a null or empty list, or no message, the generic localized text
                            // is used.
                            var firstFieldError = result.FieldErrors?.FirstOrDefault();
                            var errorMessage = firstFieldError?.Value?.FirstOrDefault()
                                               ?? Localize("changepassword_error_generic");

                            // The alert is not awaited, so the progress indicator is released when
                            // the using block ends rather than after the alert is dismissed.
                            _asyncAlert.ShowSystem(Localize("changepassword_error_title"),
                                errorMessage,
                                Localize("ok")).FireAndForget();
                        }
                        else
                        {
                            // After a successful change the session is signed out and navigation
                            // is reset, so the user signs in again with the new password.
                            await _authorizationServerService.SignOut();
                            ShowViewModelAndClearTop<EmailSelectionViewModel>();
                        }
                    }
                }, () => CanChangePassword));
            }
        }

        public bool CanChangePassword =>
            !string.IsNullOrEmpty(CurrentPassword)
            && !string.IsNullOrEmpty(NewPassword)
            && !string.IsNullOrEmpty(NewPasswordConfirmed)
            && IsValidPassword;

        public bool ShowPasswordRequirements => !string.IsNullOrEmpty(NewPassword);


        /// <summary>
        /// Also rejects a new password exactly equal to the account email, compared
        /// case-sensitively.
        /// </summary>
        private bool IsValidPassword =>
            !string.IsNullOrEmpty(NewPassword)
            && _passwordRegex.IsMatch(NewPassword)
            && NewPassword != AccountService.Account.Email;
    }
}
