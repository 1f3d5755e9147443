/*
 * Builds the app's main menu for a signed-in or signed-out user and runs the actions its items
 * point to: support feedback, database upload, sign-out, server change, web links and navigation
 * to settings screens. Initialize fills MenuItems in display order. The commands must already be
 * set when it runs, because each item copies the command property's value at creation and a later
 * reassignment would not reach it. The account item is kept in a field so the account-update
 * subscription made in the constructor can rename it later. When the menu disappears, it clears
 * the calling view model's IsMenuShown flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Settings;
using Microsoft.Maui.Essentials;
using MvvmCross;
using MvvmCross.ViewModels;
using Sentry;
using LannoDor.Core.ViewModels.Preferences;

namespace LannoDor.Core.ViewModels
{
    public class MenuViewModel : BaseMenuViewModel, IHasCallingViewModel<BaseViewModel>
    {
        private readonly IFeedbackService _feedbackService;
        private readonly ISupportService _supportService;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IFeatureService _featureService;
        /// <summary>
        /// Holds the item that shows the user's name; it stays null when Initialize runs with no
        /// account, so later account updates are then ignored.
        /// </summary>
        private MenuItemViewModel _accountMenuItem;

        public BaseViewModel CallingViewModel { get; set; }

        /// <summary>
        /// Two-line label: the product name, then "V" followed by the installed app version from
        /// DeviceInfo.
        /// </summary>
        public string AppVersion => $"STACK Build & Operate \nV{DeviceInfo.AppVersion}";

        ICommand ShowPreferencesCommand { get; set; }
        ICommand ShowOpenSourceLicensesCommand { get; set; }
        ICommand ShowContactSupportCommand { get; set; }
        ICommand SendLocalDataToSupportCommand { get; set; }
        ICommand SignOutCommand { get; set; }
        ICommand ChangeServerUrlCommand { get; set; }
        ICommand CrashAppCommand { get; set; }
        ICommand OpenUrlCommand { get; set; }
        ICommand ShowAccountSettingsCommand { get; set; }
        ICommand ShowFontReferencesCommand { get; set; }
        ICommand ShowDeveloperToolsCommand { get; set; }

        public MenuViewModel(IFeedbackService feedbackService, ISupportService supportService, IAsyncAlert asyncAlert, IFeatureService featureService)
        {
            _feedbackService = feedbackService;
            _supportService = supportService;
            _asyncAlert = asyncAlert;
            _featureService = featureService;

            // Every account update pushed by AccountService renames the account item, including
            // the one that follows RefreshAccount in Initialize.
            Observe(AccountService.GetAndObserveAccountUpdated(), RefreshMenuItem);
        }

        /// <summary>
        /// Null parts become empty text, so a null account gives a single space.
        /// </summary>
        private string FormatAccountName(Account account)
        {
            return $"{account?.FirstName} {account?.LastName}";
        }

        private void RefreshMenuItem(Account account)
        {
            // Skipped while no account item exists, such as before Initialize or when no user is
            // signed in.
            _accountMenuItem?.Name = FormatAccountName(account);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Read once; both signed-in sections below use this value even if the account changes
            // while the feature checks are awaited.
            var isLoggedIn = AccountService.Account != null;

            if (isLoggedIn)
            {
                _accountMenuItem = new MenuItemViewModel { Name = FormatAccountName(AccountService.Account), Command = ShowAccountSettingsCommand };
                MenuItems.Add(_accountMenuItem);

                // if we're connected to a connection, we will try to pull the latest information from the account
                if (IsConnected)
                {
                    // The task isn't awaited here; the observer set in the constructor updates the
                    // item's name when the refreshed account arrives.
                    AccountService.RefreshAccount().FireAndForget();
                }

                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_preferences"), Command = ShowPreferencesCommand });
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_online_guide"), Command = OpenUrlCommand, CommmandParameter = Localize("menu_item_online_help_url") });
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_whats_new"), Command = OpenUrlCommand, IconUrl = "res:icon_newly_released", CommmandParameter = Localize("menu_item_whats_new_url") });

                // The community link is added only when the Community flag is on, placed after the
                // items already added above.
                if (await _featureService.IsFeatureEnabled(FeatureFlags.Community))
                {
                    MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_community"), Command = OpenUrlCommand, IconUrl = "res:icon_community", CommmandParameter = Localize("menu_item_community_url") });
                }

                // ShouldCloseOnCommand is false here, so closing the menu is left to
                // ShowContactSupport.
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_sendlogs"), Command = ShowContactSupportCommand, ShouldCloseOnCommand = false });
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_send_database"), Command = SendLocalDataToSupportCommand });
            }

            // Legal links and licenses are added for every user, after any signed-in items.
            MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_terms"), Command = OpenUrlCommand, CommmandParameter = Localize("menu_item_terms_url") });
            MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_privacy"), Command = OpenUrlCommand, CommmandParameter = Localize("menu_item_privacy_url") });
            MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_oss_licenses"), Command = ShowOpenSourceLicensesCommand });

            // Sign-out comes after the legal items, so it is last unless developer tools follow.
            if (isLoggedIn)
            {
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_logout"), Command = SignOutCommand });
            }

            // Developer tools appear in developer mode whether or not a user is signed in.
            if (await _featureService.IsDeveloperMode())
            {
                MenuItems.Add(new MenuItemViewModel { Name = Localize("menu_item_developer_tools"), Command = ShowDeveloperToolsCommand });
            }
        }

        /// <summary>
        /// Adds nothing; this menu fills MenuItems in Initialize instead.
        /// </summary>
        protected override Task BuildMenuItemsAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Calls base first, then assigns the command properties that Initialize reads when it
        /// builds items.
        /// </summary>
        protected override void InitCommands()
        {
            base.InitCommands();
            ShowPreferencesCommand = CommandFactory.CreateCommand(ShowViewModel<PreferencesViewModel>);
            ShowOpenSourceLicensesCommand = CommandFactory.CreateCommand(ShowViewModel<OSSLicensesViewModel>);
            ShowContactSupportCommand = CommandFactory.CreateAsyncCommand(ShowContactSupport);
            SendLocalDataToSupportCommand = CommandFactory.CreateAsyncCommand(SendLocalDataToSupport);
            SignOutCommand = CommandFactory.CreateAsyncCommand(SignOut);
            ChangeServerUrlCommand = CommandFactory.CreateAsyncCommand(ChangeServerUrl);
            CrashAppCommand = CommandFactory.CreateCommand(CrashApp);
            // The item's CommmandParameter, a localized URL string, is passed straight to
            // DeviceInfo.OpenUrl.
            OpenUrlCommand = CommandFactory.CreateCommand<string>(DeviceInfo.OpenUrl);
            ShowAccountSettingsCommand = CommandFactory.CreateCommand(ShowViewModel<AccountViewModel>);
            ShowFontReferencesCommand = CommandFactory.CreateCommand(ShowViewModel<TextSamplesViewModel>);
            ShowDeveloperToolsCommand = CommandFactory.CreateCommand(ShowViewModel<FeaturesViewModel>);
        }

        private async Task ShowContactSupport()
        {
            await _feedbackService.ShowFeedbackPage();

            // On iOS the menu stays open after the feedback page; on other platforms it is closed
            // here.
            if (!DeviceInfo.IsIos())
            {
                // A new CancellationToken can never be cancelled, so this close always runs to
                // completion.
                await NavigationService.Close(this, new System.Threading.CancellationToken());
            }
        }

        private async Task SendLocalDataToSupport()
        {
            // Environment.NewLine is passed as the format argument so the localized description
            // can hold a line break. The prompt is outside the try, so its failures are not caught
            // below.
            var token = await _asyncAlert.Prompt(Localize("support_db_upload_title"), string.Format(Localize("support_db_upload_description"), Environment.NewLine), Localize("ok"), Localize("cancel"));
            
            try
            {
                // A null, empty or blank token skips the upload without any message.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // The using declaration keeps the loading overlay shown until this block ends,
                    // so it is hidden after the upload finishes or throws.
                    using var _ = Mvx.IoCProvider.Resolve<ILoadingOverlay>().Show(true, true, Localize("progress_loading"), false);

                    await _supportService.UploadUserDataBase(token);
                }
            }
            catch
            {
                // Any exception from resolving the overlay or from the upload ends here as a
                // generic error alert; the exception itself is dropped.
                await _asyncAlert.ShowSystem(Localize("error"), Localize("support_db_upload_error"), Localize("ok"));
            }
        }

        /// <summary>
        /// Order: sign out, close the secondary window, then show email selection with the back
        /// stack cleared.
        /// </summary>
        private async Task SignOut()
        {
            await _authorizationServerService.SignOut();
            await NavigationService.ChangePresentation(new PresentationHints.CloseSecondaryWindowPresentationHint());
            ShowViewModelAndClearTop<EmailSelectionViewModel>();
        }

        private async Task ChangeServerUrl()
        {
            // BaseAddress of this container-resolved HttpClient must be set, since it is shown in
            // the prompt and compared below.
            var httpClient = Mvx.IoCProvider.Resolve<System.Net.Http.HttpClient>();

            var serverUrl = await Mvx.IoCProvider.Resolve<IAsyncAlert>()
                .Prompt("Change Server", null, "OK", "Cancel", "", false, false, false, false, httpClient.BaseAddress.ToString());
            // A null result or the unchanged address leaves the session and server as they are.
            if (serverUrl is null || serverUrl == httpClient.BaseAddress.ToString())
                return;

            // The session ends before the address changes, and the user then starts again at email
            // selection.
            await _authorizationServerService.SignOut();
            // The entered text must be an absolute URI; new Uri throws otherwise.
            httpClient.BaseAddress = new Uri(serverUrl);
            ShowViewModelAndClearTop<EmailSelectionViewModel>();
        }

        void CrashApp()
        {
            // CrashType.Managed makes Sentry throw a managed exception, for testing crash
            // reporting.
            SentrySdk.CauseCrash(CrashType.Managed);
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            // Tells the caller its menu is closed; with no caller set there is nothing to reset.
            if (CallingViewModel != null)
            {
                CallingViewModel.IsMenuShown = false;
            }
        }
    }
}
