/*
 * Backs the account preferences screen. It shows rows for first name, last name, language and time
 * zone. It adds a change-password row when the current authorization server uses cookies, and a
 * delete-account row on iOS. Tapping a row runs a command that opens another screen; editing the
 * profile, changing the password and deleting the account all need a connection. Coming back to
 * the screen reloads the name rows. Closing goes to Home with a cleared stack if the language
 * changed after the rows were built.
 */
using System.Diagnostics.CodeAnalysis;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Preferences;
using Models.Navigation;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels;

public class AccountViewModel : BasePreferencesViewModel
{
    private readonly IAsyncAlert _asyncAlert;

    private string _initialCurrentLanguageValue;
    private PreferencesItem _languageItem;
    private PreferencesItem _editFirstNameItem;
    private PreferencesItem _editLastNameItem;
    private PreferencesItem _timezoneItem;
    private PreferencesItem _changePasswordItem;
    private PreferencesItem _deleteAccountItem;
    private ICommand _navigateToLanguageSelection;
    private ICommand _navigateToTimezoneSelection;
    private ICommand _editName;
    private ICommand _changePassword;
    private ICommand _navigateToDeleteAccount;
    /// <summary>
    /// Hides the base class's field of the same name. Only this class's CloseCommand caches into
    /// it.
    /// </summary>
    private new ICommand _closeCommand;

    public string Title => Localize("editprofile_title");

    /// <summary>
    /// For example, a CurrentLanguage of "fr" gives "preferences_item_value_language_fr".
    /// </summary>
    public string LanguageTextKey => "preferences_item_value_language_" + CurrentLanguage;

    public AccountViewModel(IAsyncAlert asyncAlert)
    {
        _asyncAlert = asyncAlert;
    }

    public override async Task Initialize()
    {
        // Must run first, because it creates the row fields that the following lines use.
        BuildPreferenceItems();

        await _languageItem.SetValue(Localize(LanguageTextKey));

        PreferencesItems.Add(_editFirstNameItem);
        PreferencesItems.Add(_editLastNameItem);
        PreferencesItems.Add(_languageItem);
        PreferencesItems.Add(_timezoneItem);

        // These two rows exist only if BuildPreferenceItems created them (cookie-based server,
        // iOS), so each is added only when it is non-null.
        if (_changePasswordItem != null)
        {
          PreferencesItems.Add(_changePasswordItem);
        }

        if (_deleteAccountItem != null)
        {
          PreferencesItems.Add(_deleteAccountItem);
        }
    }

    public override async void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);

        // On the first appearance Initialize has already filled the rows. On later returns the
        // name rows are reloaded from the account and bindings are told to re-read TextSource.
        if (!isFirstTime)
        {
            await RefreshPreferences().Safe();
            await RaisePropertyChanged(() => TextSource);
        }
    }

    private async Task RefreshPreferences()
    {
        // Only the two name rows are refreshed. The language and time zone rows keep their values.
        await _editFirstNameItem.SetValue(AccountService.Account.FirstName);
        await _editLastNameItem.SetValue(AccountService.Account.LastName);
    }

    private void BuildPreferenceItems()
    {
        // Saved here so CloseCommand can tell whether the language changed after this point.
        _initialCurrentLanguageValue = CurrentLanguage;

        _languageItem = new PreferencesItem(Localize(LanguageTextKey)) { Name = Localize("preferences_item_name_language"), Action = () => NavigateToLanguageSelection.Execute() };
        // The Action reads the account name when it runs, not when the row is built, so the edit
        // screen gets the current value.
        _editFirstNameItem = new PreferencesItem(AccountService.Account.FirstName) { Name = Localize("editprofile_firstname"), Action = () => EditProfile.Execute(new EditProfileModel { Value = AccountService.Account.FirstName, PropertyName = "FirstName", Title = Localize("editprofile_firstname") }) };
        _editLastNameItem = new PreferencesItem(AccountService.Account.LastName) { Name = Localize("editprofile_lastname"), Action = () => EditProfile.Execute(new EditProfileModel { Value = AccountService.Account.LastName, PropertyName = "LastName", Title = Localize("editprofile_lastname") }) };
        // A null service counts as not using cookies, so no change-password row is built in that
        // case.
        if (_authorizationServerService?.CurrentAuthorizationServer.UsesCookies ?? false)
        {
            _changePasswordItem = new PreferencesItem(string.Empty) { Name = Localize("preferences_item_name_changepassword"), Action = () => ChangePassword.Execute() };
        }

        _timezoneItem = new PreferencesItem(string.Empty) { Name = Localize("preferences_item_name_timezone"), Action = () => NavigateToTimezoneSelection.Execute() };

        if(DeviceInfo.IsIos())
        {
          _deleteAccountItem = new PreferencesItem(string.Empty) { Name = Localize("preferences_item_delete_account"), Action = () => NavigateToDeleteAccount.Execute() };
        }
    }

    private ICommand NavigateToLanguageSelection => _navigateToLanguageSelection ?? (_navigateToLanguageSelection = new MvxCommand(() =>
    {
        ShowViewModel<SelectLanguageViewModel>();
    }));

    private ICommand NavigateToTimezoneSelection => _navigateToTimezoneSelection ?? (_navigateToTimezoneSelection = new MvxCommand(() =>
    {
        ShowViewModel<SelectTimezoneViewModel>();
    }));

    /// <summary>
    /// Opens the edit screen with the given model only when connected. Otherwise it shows a
    /// connection message with the edit-profile text.
    /// </summary>
    private ICommand EditProfile => _editName ?? (_editName = new MvxCommand<EditProfileModel>((editProfileModel) =>
    {
      if (!IsConnected)
      {
        ShowConnectionRequiredMessage(Localize("connectivity_error_message_editprofile"));
      }
      else
      {
        ShowViewModel<EditProfileViewModel, EditProfileModel>(editProfileModel);
      }
    }));

    private ICommand ChangePassword => _changePassword ?? (_changePassword = new MvxCommand(() => 
    {
        if (!IsConnected)
        {
            ShowConnectionRequiredMessage(Localize("connectivity_error_message_changepassword"));
        }
        else
        {
            ShowViewModel<ChangePasswordViewModel>();
        }
    }));

    public ICommand NavigateToDeleteAccount => _navigateToDeleteAccount ?? 
        (_navigateToDeleteAccount = new MvxAsyncCommand(GoToDeleteAccount));

    /// <summary>
    /// When offline, it shows a message and stops. Otherwise it asks the account service whether
    /// the user is the owner and which payment is used, and passes both with true to choose the
    /// next delete step. Any exception from these calls shows a generic error instead.
    /// </summary>
    private async Task GoToDeleteAccount()
    {
      if (!IsConnected)
      {
        await ShowConnectionRequiredMessage(Localize("connectivity_errror_message_delete_account"));
        return;
      }

      try
      {
        NavigationService.GoToNextDeleteAccountStep(await AccountService.IsOwner(), await AccountService.GetPaymentUsed(), true);
      }
      catch
      {
        await ShowGenericErrorMessage();
      }
    }

    /// <summary>
    /// Closes first. Then, if CurrentLanguage differs from the value saved in BuildPreferenceItems,
    /// it shows Home and clears the back stack.
    /// </summary>
    public override ICommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(() =>
    {
        Close();
        if (_initialCurrentLanguageValue != CurrentLanguage)
        {
            ShowViewModelAndClearTop<HomeViewModel>();
        }
    }));
}
