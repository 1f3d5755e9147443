/*
 * Exercises the account, preference, subscription, licence and project-module screens by signing
 * in on a fresh data folder and executing view model commands. It then checks the screen
 * presented, an alert, or the server's copy of the account. SignIn and SignInAsNewUser give each
 * test its own Setup, and tests that change the account first create an account of their own.
 * FromMenu, AccountScreen, ProjectMenu and Item wait for menus and preference lists to fill before
 * taking an entry. They use a local Until that polls every 100 ms for up to 600 tries and fails
 * the test if the condition never holds.
 */
using LannoDor.Client;
using LannoDor.Core;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Settings;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Preferences;
using LannoDor.Platform;
using MvvmCross;
using MvvmCross.ViewModels;
using Xunit;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Preferences, subscriptions, notifications, licences and the licensed modules, driven as a
	// user taps through them after signing in.
	[Collection("App")]
	public class PreferencesAndModulesTests
	{
		/// <summary>
		/// Used both to create the per-test accounts and to sign in to them.
		/// </summary>
		private const string NewUserPassword = "Grace-Demo-1";

		/// <summary>
		/// The defaults sign in as the seeded user. Each call builds a new Setup on a new data
		/// folder, so nothing is shared with a previous sign-in.
		/// </summary>
		private static async Task<(Setup Setup, HomeViewModel Home)> SignIn(string email = SeededEmail, string password = SeededPassword)
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup, email);
			login.Password = password;
			login.LoginCommand.Execute(null);
			// Fails the test unless the home screen is presented within Wait.
			return (setup, Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait)));
		}

		// Account changes go to an account of the test's own, so the seeded user stays as it is.
		private static async Task<(Setup Setup, HomeViewModel Home, string Email)> SignInAsNewUser()
		{
			// A GUID-based address, so that each run's account is new.
			var email = $"{Guid.NewGuid():N}@example.com";
			// A started Setup provides the container that CreateAccount is resolved from. Signing
			// in then builds a second Setup on another new folder.
			await new Setup(NewDataFolder()).Start();
			// Creates the account in English and fails the test if the server refuses it.
			Assert.True((await Mvx.IoCProvider.Resolve<IAccountService>().CreateAccount("Grace", "Hopper", email, NewUserPassword, "en")).IsSuccessful);
			var (setup, home) = await SignIn(email, NewUserPassword);
			return (setup, home, email);
		}

		private static async Task<T> FromMenu<T>(Setup setup, HomeViewModel home, string name) where T : class, IMvxViewModel
		{
			home.ShowMenu.Execute(null);
			var menu = Assert.IsType<MenuViewModel>(await setup.Presenter.WaitFor<MenuViewModel>(Wait));
			// The menu may rebuild its items meanwhile, so the item is taken when it is seen.
			MenuItemViewModel item = null;
			// ToArray takes a snapshot of MenuItems on each read, and the match is kept through
			// the captured variable, so the item used is the one actually seen.
			await Until(() => (item = menu.MenuItems.ToArray().FirstOrDefault(i => i.Name == name)) != null);
			// Runs the item's command with its own parameter, as a tap on the item would.
			item.Command.Execute(item.CommmandParameter);
			return Assert.IsType<T>(await setup.Presenter.WaitFor<T>(Wait));
		}

		// The menu's first item is named after the signed-in user.
		private static Task<AccountViewModel> AccountScreen(Setup setup, HomeViewModel home)
		{
			var account = Mvx.IoCProvider.Resolve<IAccountService>().Account;
			// For an account created by SignInAsNewUser, for example, this looks up "Grace
			// Hopper".
			return FromMenu<AccountViewModel>(setup, home, $"{account.FirstName} {account.LastName}");
		}

		/// <summary>
		/// Unlike the shared Until, this overload takes only a condition and asserts it at the end,
		/// so a timeout fails the test at the wait itself.
		/// </summary>
		private static async Task Until(Func<bool> done)
		{
			// A list that the main thread is changing may throw while it is read: not yet.
			bool Met() { try { return done(); } catch (Exception e) when (e is InvalidOperationException or ArgumentException) { return false; } }
			// Checked before the first delay, then up to 600 times at 100 ms intervals, which is
			// about 60 s.
			for (var i = 0; i < 600 && !Met(); i++)
			{
				await Task.Delay(100);
			}
			// Rechecks the condition once more, so a timeout fails here with the condition's final
			// state.
			Assert.True(Met());
		}

		private static async Task<NavigationMenuViewModel> ProjectMenu(Setup setup, HomeViewModel home)
		{
			// Projects may still be null or empty just after sign-in.
			await Until(() => home.Projects?.Count > 0);
			// Takes the first listed project, whichever it is.
			var project = home.Projects!.First().Project.Id;
			home.ProjectSelected.Execute(home.Projects!.First());
			var menu = Assert.IsType<FolderViewModel>(await setup.Presenter.WaitFor<FolderViewModel>(Wait)).NavigationMenuViewModel;
			// The project is the browse context once its root appears; the pro badge shows once the
			// project's licensed modules are read.
			await Until(() => Mvx.IoCProvider.Resolve<ProjectBrowseService>().GetCurrentProjectId() == project && menu.IsCustomFormsProBadgeVisible);
			return menu;
		}

		// The item once the screen's initialization has listed it.
		private static async Task<PreferencesItem> Item(BasePreferencesViewModel screen, Func<PreferencesItem, bool> match)
		{
			// Each check reads a fresh snapshot, because the screen's initialization may still be
			// adding items.
			await Until(() => screen.PreferencesItems.ToArray().Any(match));
			return screen.PreferencesItems.ToArray().First(match);
		}

		/// <summary>
		/// Reads the account from the server, bypassing the app's local state, so edits are checked
		/// where they are stored.
		/// </summary>
		private static async Task<LannoDor.Client.Entities.Account> StoredAccount()
			=> (await Mvx.IoCProvider.Resolve<AccountServiceClient>().GetAccount()).Payload;

		[Fact]
		public async Task EditingTheFirstNameIsStoredByTheServer()
		{
			var (setup, home, _) = await SignInAsNewUser();
			var account = await AccountScreen(setup, home);

			(await Item(account, i => i.Name == Strings.editprofile_firstname)).Action();
			var edit = Assert.IsType<EditProfileViewModel>(await setup.Presenter.WaitFor<EditProfileViewModel>(Wait));
			edit.StringValue = "Ada";
			edit.Save.Execute(null);

			// Saving returns to the very same account screen instance.
			Assert.Same(account, await setup.Presenter.WaitFor<AccountViewModel>(Wait));
			// Until's condition is synchronous, so the request's Result is waited on inside each
			// poll.
			await Until(() => StoredAccount().Result.FirstName == "Ada");
		}

		[Fact]
		public async Task ChangingThePasswordSignsOutAndOnlyTheNewOneSignsIn()
		{
			var (setup, home, email) = await SignInAsNewUser();
			var account = await AccountScreen(setup, home);

			(await Item(account, i => i.Name == Strings.preferences_item_name_changepassword)).Action();
			var change = Assert.IsType<ChangePasswordViewModel>(await setup.Presenter.WaitFor<ChangePasswordViewModel>(Wait));
			change.CurrentPassword = NewUserPassword;
			// The new password and its confirmation are set to the same value, so that only the
			// current password is under test.
			change.NewPassword = change.NewPasswordConfirmed = "Hopper-Demo-2";
			change.ChangePassword.Execute(null);

			// A successful change signs the user out to the email entry step of login.
			var emailSelection = Assert.IsType<EmailSelectionViewModel>(await setup.Presenter.WaitFor<EmailSelectionViewModel>(Wait));
			emailSelection.Email = email;
			emailSelection.NavigateNextCommand.Execute(null);
			var login = Assert.IsType<LoginViewModel>(await setup.Presenter.WaitFor<LoginViewModel>(Wait));
			// The old password must now be refused, which shows up as a non-empty error message on
			// the login screen.
			login.Password = NewUserPassword;
			login.LoginCommand.Execute(null);
			await Until(() => !string.IsNullOrEmpty(login.ErrorMessage));
			// The same login screen is then tried again with the new password.
			login.Password = "Hopper-Demo-2";
			login.LoginCommand.Execute(null);
			Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
		}

		[Fact]
		public async Task AWrongCurrentPasswordIsRefusedWithAnAlert()
		{
			var (setup, home) = await SignIn();
			var account = await AccountScreen(setup, home);

			(await Item(account, i => i.Name == Strings.preferences_item_name_changepassword)).Action();
			var change = Assert.IsType<ChangePasswordViewModel>(await setup.Presenter.WaitFor<ChangePasswordViewModel>(Wait));
			change.CurrentPassword = "not-the-password";
			change.NewPassword = change.NewPasswordConfirmed = "Hopper-Demo-2";
			change.ChangePassword.Execute(null);

			// Waits for any alert; the assert below checks which one it was.
			await Until(() => setup.Alert.Last is not null);
			// Title and message are compared together as a pair.
			Assert.Equal((Strings.changepassword_error_title, Strings.changepassword_error_generic), (setup.Alert.Last!.Title, setup.Alert.Last.Message));
			// The refused change leaves the user on the change-password screen.
			Assert.Same(change, setup.Presenter.Current);
		}

		[Fact]
		public async Task ChoosingATimezoneIsStoredByTheServer()
		{
			var (setup, home, _) = await SignInAsNewUser();
			var account = await AccountScreen(setup, home);

			(await Item(account, i => i.Name == Strings.preferences_item_name_timezone)).Action();
			var select = Assert.IsType<SelectTimezoneViewModel>(await setup.Presenter.WaitFor<SelectTimezoneViewModel>(Wait));
			// At least two timezones are needed so that one not yet selected exists.
			await Until(() => select.Timezones.Count > 1);
			// Picks a timezone that differs from the current one, so the change is visible on the
			// server.
			var chosen = select.Timezones.First(t => !t.IsSelected);
			select.TimezoneSelected.Execute(chosen);

			Assert.Same(account, await setup.Presenter.WaitFor<AccountViewModel>(Wait));
			await Until(() => StoredAccount().Result.TimezoneId == chosen.Id);
		}

		[Fact]
		public async Task ChoosingALanguageIsStoredAndHomeIsRebuilt()
		{
			var (setup, home, _) = await SignInAsNewUser();
			var account = await AccountScreen(setup, home);

			(await Item(account, i => i.Name == Strings.preferences_item_name_language)).Action();
			var select = Assert.IsType<SelectLanguageViewModel>(await setup.Presenter.WaitFor<SelectLanguageViewModel>(Wait));
			try
			{
				select.LanguageSelected.Execute(select.Languages.First(l => l.TwoLettersLanguageCode == "fr"));

				// Choosing a language replaces home with a new instance, so the check is for a
				// current HomeViewModel other than the original.
				await Until(() => setup.Presenter.Current is HomeViewModel rebuilt && rebuilt != home);
				await Until(() => StoredAccount().Result.PreferredLanguage == "fr");
			}
			finally
			{
				// Runs even when a wait above fails, setting the screen's current language back to
				// English.
				select.CurrentLanguage = "en";
			}
		}

		[Fact]
		public async Task NewMarkupsArePublicSwitchedOnIsStoredByTheServer()
		{
			var (setup, home, _) = await SignInAsNewUser();
			var preferences = await FromMenu<PreferencesViewModel>(setup, home, Strings.menu_item_preferences);

			// The item is found by accessibility identifier, and SetValue is awaited before the
			// screen closes.
			await (await Item(preferences, i => i.AccessibilityIdentifier == "newMarkupsArePublic")).SetValue(true);
			preferences.CloseCommand.Execute(null);

			// Closing the screen is what is expected to send the switch to the server, so its
			// stored value is polled.
			await Until(() => StoredAccount().Result.NewMarkupsArePublic);
		}

		[Fact]
		public async Task ClearingTheCacheGoesBackToAFreshHome()
		{
			var (setup, home) = await SignIn();
			// The first start's migration runs under the overlay, which keeps the user's taps out.
			await Until(() => setup.LoadingOverlay.Texts.ToArray().Contains(Strings.migration_in_progress) && !setup.LoadingOverlay.IsShowing);
			var preferences = await FromMenu<PreferencesViewModel>(setup, home, Strings.menu_item_preferences);
			var maxCache = await Item(preferences, i => i.Name == Strings.preferences_item_name_maxcache);
			// The cache item is disabled until it becomes usable, and acting on it earlier would
			// not open its screen.
			await Until(() => maxCache.IsEnabled);

			maxCache.Action();
			var cache = Assert.IsType<CacheSettingsViewModel>(await setup.Presenter.WaitFor<CacheSettingsViewModel>(Wait));
			// Clearing the cache is expected to replace the navigation stack, which the wait below
			// checks.
			cache.ClearCache.Execute(null);

			// A new home is the root of the stack; what a sync shows on top of it afterwards does not matter.
			await Until(() => setup.Presenter.Stack.FirstOrDefault() is HomeViewModel fresh && fresh != home && !setup.Presenter.Stack.OfType<CacheSettingsViewModel>().Any());
		}

		[Fact]
		public async Task AFeatureSwitchedOnStaysOn()
		{
			var (setup, home) = await SignIn();
			// Developer mode makes the developer tools entry appear in the menu.
			Mvx.IoCProvider.Resolve<IFeatureService>().SetDeveloperMode(true);
			var features = await FromMenu<FeaturesViewModel>(setup, home, Strings.menu_item_developer_tools);
			// Takes the first enabled feature that is off, so turning it on is an actual change.
			// The cast assumes each listed value is a bool.
			var item = await Item(features, i => i.IsEnabled && !(bool)i.Value!);

			await item.SetValue(true);
			features.CloseCommand.Execute(null);

			// Waits for the screen to be closed before reopening it, so the second screen loads
			// the saved state.
			await Until(() => setup.Presenter.Closed.Contains(features));
			features = await FromMenu<FeaturesViewModel>(setup, home, Strings.menu_item_developer_tools);
			// The same feature is found again by its identifier on the new screen instance.
			Assert.True((bool)(await Item(features, i => i.AccessibilityIdentifier == item.AccessibilityIdentifier)).Value!);
		}

		[Fact]
		public async Task DeletingTheAccountSignsOutAndTheAccountIsGone()
		{
			var (setup, home, email) = await SignInAsNewUser();
			var account = await AccountScreen(setup, home);

			// Opens the delete step from the account screen.
			account.NavigateToDeleteAccount.Execute(null);
			var delete = Assert.IsType<DeleteAccountViewModel>(await setup.Presenter.WaitFor<DeleteAccountViewModel>(Wait));
			delete.DeleteCommand.Execute(null);

			Assert.IsType<AccountDeletedViewModel>(await setup.Presenter.WaitFor<AccountDeletedViewModel>(Wait));
			// With the account gone, the server returns no authorization servers for its email.
			Assert.Empty((await Mvx.IoCProvider.Resolve<AuthorizationServerServiceClient>().GetAuthorizationServers(email, null)).Payload);
		}

		[Fact]
		public async Task TheSubscriptionScreenShowsNothingToBuy()
		{
			var (setup, home) = await SignIn();

			// The trial upgrade opens the subscriptions screen.
			home.UpgradeTrialCommand.Execute(null);
			var subscriptions = Assert.IsType<SubscriptionsViewModel>(await setup.Presenter.WaitFor<SubscriptionsViewModel>(Wait));

			// ShowEmptyMessage and ShowPurchaseLayout are meaningful only once loading is over.
			await Until(() => !subscriptions.IsLoading);
			Assert.True(subscriptions.ShowEmptyMessage);
			Assert.False(subscriptions.ShowPurchaseLayout);
		}

		[Fact]
		public async Task TheLicencesScreenListsTheOpenSourceLicences()
		{
			var (setup, home) = await SignIn();

			var licences = await FromMenu<OSSLicensesViewModel>(setup, home, Strings.menu_item_oss_licenses);

			// The licence list fills in asynchronously.
			await Until(() => licences.Licenses.Length > 0);
			// Every licence listed must carry a link.
			Assert.All(licences.Licenses, l => Assert.False(string.IsNullOrEmpty(l.LicenseUrl)));
		}

		// Enabled once the project's email notification settings are read.
		private static async Task<PreferencesItem> EmailPublishItem(ProjectSettingsViewModel settings)
		{
			// The item can be listed before it is enabled, so the wait is for both together.
			await Until(() => settings.PreferencesItems.ToArray().Any(i => i.AccessibilityIdentifier == "publishedDocumentsEmail" && i.IsEnabled));
			return await Item(settings, i => i.AccessibilityIdentifier == "publishedDocumentsEmail" && i.IsEnabled);
		}

		[Fact]
		public async Task ANotificationSettingChangedIsKeptForTheProject()
		{
			var (setup, home) = await SignIn();
			var menu = await ProjectMenu(setup, home);

			menu.ProjectSettingsCommand.Execute(null);
			var settings = Assert.IsType<ProjectSettingsViewModel>(await setup.Presenter.WaitFor<ProjectSettingsViewModel>(Wait));
			var publish = await EmailPublishItem(settings);
			// Flips whatever the project's current setting is, so the test always makes a change.
			var changed = !(bool)publish.Value!;
			await publish.SetValue(changed);
			settings.CloseCommand.Execute(null);

			// Closing saves without waiting for the server; the screen is opened again once it has.
			var notifications = Mvx.IoCProvider.Resolve<INotificationService>();
			// ProjectMenu has already waited for the browse context to be this project, so the id
			// has a value here.
			var projectId = Mvx.IoCProvider.Resolve<ProjectBrowseService>().GetCurrentProjectId()!.Value;
			// Polls the notification service for up to 100 tries at 100 ms, about 10 s, until it
			// returns the changed value. Nothing is asserted here; the reopened screen's value is
			// checked instead.
			for (var i = 0; i < 100 && (await notifications.GetDefaultEmailInstallationSettingsForProject(projectId)).NotifyOfBatchPublish != changed; i++)
			{
				await Task.Delay(100);
			}
			// Reopening is only possible once the settings screen has closed back to the folder.
			await Until(() => setup.Presenter.Current is FolderViewModel);
			menu.ProjectSettingsCommand.Execute(null);
			settings = Assert.IsType<ProjectSettingsViewModel>(await setup.Presenter.WaitFor<ProjectSettingsViewModel>(Wait));
			publish = await EmailPublishItem(settings);
			// The new settings screen has to show the value that was saved before.
			Assert.Equal(changed, publish.Value);
		}

		[Fact]
		public async Task CustomFormsWithoutALicenceShowTheProAd()
		{
			var (setup, home) = await SignIn();
			var menu = await ProjectMenu(setup, home);

			// The project's licensed modules grant no custom forms, as read before ProjectMenu
			// returned.
			Assert.False(menu.HasCustomFormsAccess);
			menu.CustomFormsCommand.Execute(null);

			Assert.IsType<CustomFormsProAdViewModel>(await setup.Presenter.WaitFor<CustomFormsProAdViewModel>(Wait));
		}

		[Fact]
		public async Task TheAgentChatStaysHiddenWithoutALicence()
		{
			var (setup, home) = await SignIn();
			// The feature flag is set before the project menu is built, so only the missing
			// licence can hide the agent.
			Mvx.IoCProvider.Resolve<IFeatureService>().SaveFlag(FeatureFlags.StackAgent, true);

			var menu = await ProjectMenu(setup, home);

			// The agent chat stays hidden even with the flag switched on.
			Assert.False(menu.HasStackAgent);
		}
	}
}
