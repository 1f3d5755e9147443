/*
 * Collects name, email and password for a new account, validates them and asks the account service
 * to create it, then switches to a success view or shows an error. It receives an email as
 * navigation parameter and hands the current email back as its result when closed. Name and email
 * checks stay silent until the first create attempt, while the password check always applies.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.Services;
using LannoDor.Client;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels
{
	public class CreateAccountViewModel : BaseViewModel<string, string>
	{
		private string _firstName;
		private string _lastName;
		private string _email;
		private string _password;

		private readonly IAsyncAlert _asyncAlert;
		private readonly IConnectivityService _connectivityService;
		private readonly IFeatureService _featureService;

		/// <summary>
		/// Requires at least one uppercase letter, one lowercase letter, one digit and one non-word
		/// character, with 8 to 128 characters in all: "Passw0rd!" matches, while "password1" has
		/// no uppercase letter or symbol and fails.
		/// </summary>
		private readonly Regex _passwordRegex = new Regex("^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9])(?=.*\\W).{8,128}$");

		private bool _showSuccessView;

		/// <summary>
		/// Set once the user first tries to create the account and never reset, so empty fields are
		/// not flagged while the form is still being filled in.
		/// </summary>
		private bool _shouldValidate = false;

		public bool IsFirstNameValid => !_shouldValidate || !string.IsNullOrEmpty(_firstName);
		public bool IsLastNameValid => !_shouldValidate || !string.IsNullOrEmpty(_lastName);
		/// <summary>
		/// Compared with the trimmed email as an exact, case-sensitive string, so a password equal
		/// to the email fails.
		/// </summary>
		public bool IsPasswordValid => !string.IsNullOrEmpty(Password) && _passwordRegex.IsMatch(Password) && Password != _email;
		public bool IsEmailValid => !_shouldValidate || _email?.IsEmailAddress() == true;

		public bool IsValid => IsFirstNameValid && IsLastNameValid && IsPasswordValid && IsEmailValid;

		public string Title => Localize(ShowSuccessView ? @"create_account_created" : @"create_account_button");
		public string PasswordLabel => Localize(@"create_account_password_updated");
		public bool ShowPasswordRequirements => !string.IsNullOrEmpty(Password);

		public string FirstName
		{
			get => _firstName;
			set
			{
				if (SetProperty(ref _firstName, value?.Trim()))
				{
					RaisePropertyChanged(nameof(IsFirstNameValid));
				}
			}
		}
		public string LastName
		{
			get => _lastName;
			set
			{
				if (SetProperty(ref _lastName, value?.Trim()))
				{
					RaisePropertyChanged(nameof(IsLastNameValid));
				}
			}
		}
		public string Email
		{
			get => _email;
			set
			{
				if (SetProperty(ref _email, value?.Trim()))
				{
					RaisePropertyChanged(nameof(IsEmailValid));
				}
			}
		}
		public string Password
		{
			get => _password;
			set
			{
				if (SetProperty(ref _password, value?.Trim()))
				{
					RaisePropertyChanged(nameof(IsPasswordValid));
					RaisePropertyChanged(nameof(ShowPasswordRequirements));
				}
			}
		}

		public bool ShowSuccessView
		{
			get => _showSuccessView;
			set
			{
				if (SetProperty(ref _showSuccessView, value))
				{
					RaisePropertyChanged(nameof(Title));
				}
			}
		}

		public ICommand CreateAccountCommand { get; private set; }

		/// <summary>
		/// Each read builds a new command; closing returns the current Email as the result, so the
		/// caller gets whatever the user typed here.
		/// </summary>
		public override ICommand CloseCommand => new MvxCommand(() => Close(Email));

		public CreateAccountViewModel(IAsyncAlert asyncAlert, IConnectivityService connectivityService, IFeatureService featureService)
		{
			_asyncAlert = asyncAlert;
			_connectivityService = connectivityService;
			_featureService = featureService;
		}

		public override void Prepare(string parameter)
		{
			Email = parameter;
		}

		protected override void InitCommands()
		{
			base.InitCommands();

			CreateAccountCommand = CommandFactory.CreateAsyncCommand(CreateAccount);
		}

		private async Task CreateAccount()
		{
			// The offline check comes before validation, so an offline attempt neither validates
			// nor turns on field errors.
			if (!_connectivityService.IsConnected)
			{
				await _asyncAlert.ShowSystem(Strings.connectivity_offline, Strings.connectivity_error_title, Strings.ok);
				return;
			}

			_shouldValidate = true;
			if (IsValid)
			{
				using (Progress())
				{
					var result = await AccountService.CreateAccount(FirstName, LastName, Email, Password, CurrentLanguage);

					ShowSuccessView = result.IsSuccessful;
					if (!ShowSuccessView)
					{
						string error;
						// Error code 50001 selects the duplicate-email message with the code
						// formatted in; any other failure shows the generic message.
						if (result.ErrorCodes.Safe().Any(e => e == "50001"))
						{
							error = string.Format(Localize("create_account_duplicate_email_error"), "50001");
						}
						else
						{
							error = Localize("generic_error_message");
						}

						await _asyncAlert.ShowSystem(Localize(@"error"), error, Localize(@"ok"));
					}
				}
			}
			else
			{
				// Turning on _shouldValidate raises no change notification by itself, so all
				// properties are raised here to make the validity flags refresh in the view.
				await RaiseAllPropertiesChanged();
			}
		}
	}


}
