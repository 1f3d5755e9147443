/*
 * First step of sign-in: takes an email, looks up its authorization servers and routes to the
 * password login, to server selection, or back here with an error. It can also open account
 * creation and adopt the email that screen returns.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels
{
	public class EmailSelectionViewModel : BaseViewModel<AuthNavModel>
	{
		private string _email = string.Empty;
		public string Email
		{
			get { return _email; }
			set
			{
				// Trimming, re-checking whether Next can run and clearing an earlier lookup error
				// happen only when the email actually changes.
				if (SetProperty(ref _email, value?.Trim()))
				{
					NavigateNextCommand.RaiseCanExecuteChanged();
					ClearErrorMessage();
				}
			}
		}

		private string _errorMessage;
		public string ErrorMessage
		{
			get { return _errorMessage; }
			set
			{
				if (SetProperty(ref _errorMessage, value))
				{
					RaisePropertyChanged(nameof(ErrorMessageVisible));
				}
			}
		}

		public bool ErrorMessageVisible => !string.IsNullOrEmpty(_errorMessage);

		public ICommand NavigateNextCommand { get; private set; }
		public ICommand NavigateCreateAccountCommand { get; private set; }

		public EmailSelectionViewModel(ResourceSyncService resourceSyncService)
		{
			// Raises every property when the language changes so localized texts refresh.
			Observe(resourceSyncService.ObserveLanguage(), _ => RaiseAllPropertiesChanged());
		}

		public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
		{
			Email = parameter.Get("email");
		}

		public override void Prepare(AuthNavModel authInfo)
		{
			Email = authInfo.Email;
		}

		protected override void InitCommands()
		{
			base.InitCommands();

			NavigateNextCommand = CommandFactory.CreateAsyncCommand(NavigateNext, CanNavigateNext);
			NavigateCreateAccountCommand = CommandFactory.CreateAsyncCommand(NavigateToCreateAccount);
		}

		private async Task NavigateNext()
		{
			// once done, query the api and go the the login or sso page
			var servers = await _authorizationServerService.GetAuthorizationServers(Email);
			if (servers?.Any() == true)
			{
				// Only a single server that uses cookies goes straight to login; one server
				// without cookies, or several servers, go through the selection screen.
				if (servers.Length == 1 && servers[0].UsesCookies)
				{
					await this.ShowViewModelAsync<LoginViewModel, AuthNavModel>(new AuthNavModel
					{
						Email = Email,
						Servers = new AuthorizationServer[] { servers[0] }
					});
				}
				else
				{
					await this.ShowViewModelAsync<AuthorizationServerSelectionViewModel, AuthNavModel>(new AuthNavModel
					{ 
						Email = Email,
						Servers = servers
					});
				}
			}
			else
			{
				// A null or empty server list keeps the user here with an error, which the next
				// edit of the email clears.
				ErrorMessage = Localize(@"login_email_error_message");
			}
		}

		private async Task NavigateToCreateAccount()
		{
			// An email that produced the error is not passed on, and the email returned by account
			// creation replaces the current one.
			var email = ErrorMessageVisible ? string.Empty : Email;
			Email = await this.ShowViewModelWithResult<CreateAccountViewModel, string, string>(email);
		}

		private bool CanNavigateNext()
		{
			return !string.IsNullOrWhiteSpace(Email) && Email.IsEmailAddress();
		}

		private void ClearErrorMessage()
		{
			ErrorMessage = null;
		}
	}

}
