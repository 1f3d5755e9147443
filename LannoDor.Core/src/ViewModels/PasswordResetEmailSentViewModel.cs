/*
 * Shows the address a password-reset email was sent to and sends the user back to email selection
 * with that address.
 */
using System.Windows.Input;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels
{
    public class PasswordResetEmailSentViewModel : BaseViewModel<string>
    {
        public ICommand DoneCommand { get; private set; }

        private string _email;
        public string Email { get => _email; set => SetProperty(ref _email, value); }

        public PasswordResetEmailSentViewModel(ResourceSyncService resourceSyncService)
        {
            // A language change re-raises every property so localized bindings refresh.
            Observe(resourceSyncService.ObserveLanguage(), _ => { RaiseAllPropertiesChanged(); });
        }

        /// <summary>
        /// The navigation parameter is the email address.
        /// </summary>
        public override void Prepare(string parameter)
        {
            Email = parameter;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            // The address goes as an anonymous object with an email member; an existing email
            // selection screen is reused, otherwise one is shown on top.
            DoneCommand = CommandFactory.CreateCommand(() => PopToViewModelOrShowOnTop<EmailSelectionViewModel>(new { email = Email }));
        }
    }
}
