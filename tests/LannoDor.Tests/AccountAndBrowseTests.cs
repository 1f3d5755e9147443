/*
 * Drives the account screens as a user would: each test builds a Setup on a data folder, starts
 * it, sets view-model properties and runs commands, then waits on the presenter for the screen
 * that should follow. The shared collection keeps these tests from running alongside others, since
 * every Setup.Initialize replaces the static Mvx.IoCProvider.
 */
using LannoDor.Core;
using LannoDor.Core.ViewModels;
using LannoDor.Platform;
using Xunit;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Signing out, new accounts, forgotten passwords, OIDC, home, browsing, favorites and search.
	[Collection("App")]
	public class AccountAndBrowseTests
	{
		/// <summary>
		/// Polls read every 100 ms, at most 300 times (about 30 seconds), until done holds. It then
		/// returns a fresh read whether or not done held, so a timeout shows up as the caller's
		/// assertion failing rather than as an exception.
		/// </summary>
		private static async Task<T> Until<T>(Func<T> read, Func<T, bool> done)
		{
			for (var i = 0; i < 300 && !done(read()); i++)
			{
				await Task.Delay(100);
			}
			return read();
		}

		private static async Task<(Setup Setup, HomeViewModel Home)> SignedIn(string dataFolder = null)
		{
			// A null folder gets a new one; passing one in lets a test start a second Setup on
			// what the first one kept.
			var setup = new Setup(dataFolder ?? NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			return (setup, Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait)));
		}

		[Fact]
		public async Task HomeShowsTheSyncedProjects()
		{
			var (_, home) = await SignedIn();

			// Projects is null until loaded, so the null-conditional read yields null and a null
			// Count never passes the check, which keeps the poll going.
			var projects = await Until(() => home.Projects?.Select(p => p.Project.Name).ToList(), p => p?.Count >= 2);

			Assert.Contains("Harbour Office Tower", projects);
			Assert.Contains("Riverside School", projects);
		}

		[Fact]
		public async Task SignOutGoesBackToTheFirstScreenAndTheNextStartIsNotSilent()
		{
			var dataFolder = NewDataFolder();
			var (setup, home) = await SignedIn(dataFolder);

			home.ShowMenu.Execute(null);
			var menu = Assert.IsType<MenuViewModel>(await setup.Presenter.WaitFor<MenuViewModel>(Wait));
			// The menu's items can arrive after the screen does, so the logout item is polled for,
			// matched by the app's resource text.
			var signOut = await Until(() => menu.MenuItems.FirstOrDefault(m => m.Name == Strings.menu_item_logout), m => m != null);
			menu.MenuItemSelected.Execute(signOut);

			Assert.IsType<EmailSelectionViewModel>(await setup.Presenter.WaitFor<EmailSelectionViewModel>(Wait));
			// A second Setup on the same folder starts at email selection, so signing out left
			// nothing that signs the next start in silently.
			Assert.IsType<EmailSelectionViewModel>(await new Setup(dataFolder).Start());
		}

		[Fact]
		public async Task OidcUserSignsInThroughTheAuthorizationServer()
		{
			var setup = new Setup(NewDataFolder());
			var emailSelection = Assert.IsType<EmailSelectionViewModel>(await setup.Start());
			setup.Browser.Credentials = (null, "Lanno-Demo-2");

			emailSelection.Email = "olli@example.com";
			emailSelection.NavigateNextCommand.Execute(null);

			Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
		}

		[Fact]
		public async Task CreateAccountStoresTheNewUserWhoCanThenSignIn()
		{
			var setup = new Setup(NewDataFolder());
			var emailSelection = Assert.IsType<EmailSelectionViewModel>(await setup.Start());
			// A unique address each run, so every run creates an account no earlier run made.
			var email = $"new-{Guid.NewGuid():N}@example.com";
			emailSelection.Email = email;
			emailSelection.NavigateCreateAccountCommand.Execute(null);
			var create = Assert.IsType<CreateAccountViewModel>(await setup.Presenter.WaitFor<CreateAccountViewModel>(Wait));

			create.FirstName = "Grace";
			create.LastName = "Builder";
			create.Password = "Abcdef1!";
			create.CreateAccountCommand.Execute(null);

			Assert.True(await Until(() => create.ShowSuccessView, s => s));
			// A fresh folder, so this sign-in cannot rest on anything the first Setup stored
			// locally.
			var next = new Setup(NewDataFolder());
			var login = await LoginScreen(next, email);
			login.Password = "Abcdef1!";
			login.LoginCommand.Execute(null);
			Assert.IsType<HomeViewModel>(await next.Presenter.WaitFor<HomeViewModel>(Wait));
		}

		[Fact]
		public async Task ForgotPasswordShowsTheResetMailSentScreenForTheEmail()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);

			login.ForgotPasswordCommand.Execute(null);
			var forgot = Assert.IsType<ForgotPasswordViewModel>(await setup.Presenter.WaitFor<ForgotPasswordViewModel>(Wait));
			// No email is typed here; the assertion below expects the one from the login screen to
			// carry over.
			forgot.SubmitCommand.Execute(null);

			var sent = Assert.IsType<PasswordResetEmailSentViewModel>(await setup.Presenter.WaitFor<PasswordResetEmailSentViewModel>(Wait));
			Assert.Equal(login.Email, sent.Email);
		}
	}
}
