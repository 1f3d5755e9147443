/*
 * Edits one account name field, first or last, chosen by the property name given in Prepare. The
 * Save command sends the edited value together with the account's other current fields, then
 * closes the page. It is enabled only while the value has non-whitespace text.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Models.Navigation;
using ViewModels;
using LannoDor.Client;
using LannoDor.Client.Interfaces;
using LannoDor.Core;
using LannoDor.Core.Bundles;

namespace LannoDor.Core.ViewModels.Preferences
{
	public class EditProfileViewModel : BaseViewModel, IMvxViewModel<EditProfileModel>
	{
		private string _propertyName;

		private string _title;
		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				SetProperty(ref _title, value);
			}
		}

		private string _stringValue;
		public string StringValue
		{
			get
			{
				return _stringValue;
			}
			set
			{
				if (SetProperty(ref _stringValue, value))
				{
					// Both the bound CanSave flag and the command's enabled state are refreshed,
					// since the command's guard reads CanSave.
					RaisePropertyChanged(() => CanSave);
					Save.RaiseCanExecuteChanged();
				}
			}
		}

		public bool CanSave => !string.IsNullOrWhiteSpace(StringValue);

		public EditProfileViewModel()
		{
			
		}

		public void Prepare(EditProfileModel parameter)
		{
			Title = parameter.Title;
			StringValue = parameter.Value;
			_propertyName = parameter.PropertyName;

		}

		protected override void InitCommands()
		{
			base.InitCommands();

			Save = new MvxAsyncCommand(async () =>
			{
				// Any property name other than "FirstName" or "LastName" makes Save do nothing and
				// leaves the page open.
				if (_propertyName.Equals("FirstName"))
				{
					// The other name, language and timezone are copied from the current account,
					// so only the edited field changes.
					await AccountService.UpdateAccount(StringValue, AccountService.Account.LastName,
						AccountService.Account.PreferredLanguage, AccountService.Account.TimezoneId);
					await NavigationService.Close(this);
				}
				else if (_propertyName.Equals("LastName"))
				{
					await AccountService.UpdateAccount(AccountService.Account.FirstName, StringValue,
						AccountService.Account.PreferredLanguage, AccountService.Account.TimezoneId);
					await NavigationService.Close(this);
				}
			}, () => CanSave);

		}

		public IMvxCommand Save { get; private set; }
	}
}
