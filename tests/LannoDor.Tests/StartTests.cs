using LannoDor.Core;
using LannoDor.Core.ViewModels;
using LannoDor.Platform;
using MvvmCross.ViewModels;
using Xunit;

namespace LannoDor.Tests
{
	// The app's start, as the host runs it through stubs/Platform's Setup, against the API stand-in
	// (started by .ci/run) and its seed file (stubs/ApiServer/seed.json).
	[Collection("App")]
	public class StartTests
	{
		private const string SeededEmail = "ada@example.com";
		private const string SeededPassword = "Lanno-Demo-1";
		private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

		private static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "lannodor-tests", Guid.NewGuid().ToString("N"));

		private static async Task<LoginViewModel> LoginScreen(Setup setup)
		{
			var emailSelection = Assert.IsType<EmailSelectionViewModel>(await setup.Start());
			emailSelection.Email = SeededEmail;
			emailSelection.NavigateNextCommand.Execute(null);
			return Assert.IsType<LoginViewModel>(await setup.Presenter.WaitFor<LoginViewModel>(Wait));
		}

		[Fact]
		public async Task NobodySignedInShowsEmailSelection()
		{
			var setup = new Setup(NewDataFolder());

			var screen = await setup.Start();

			Assert.IsType<EmailSelectionViewModel>(screen);
		}

		[Fact]
		public async Task SignInShowsHomeAndTheNextStartSignsInSilently()
		{
			var dataFolder = NewDataFolder();
			var setup = new Setup(dataFolder);
			var login = await LoginScreen(setup);

			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);

			Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));

			var secondStart = new Setup(dataFolder);
			Assert.IsType<HomeViewModel>(await secondStart.Start());
		}

		[Fact]
		public async Task WrongPasswordIsRefusedWithTheLoginErrorMessage()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);

			login.Password = "not-the-password";
			login.LoginCommand.Execute(null);
			for (var i = 0; i < 600 && string.IsNullOrEmpty(login.ErrorMessage); i++)
			{
				await Task.Delay(100);
			}

			Assert.Equal(Strings.login_email_error_message, login.ErrorMessage);
			Assert.Same(login, setup.Presenter.Current);
		}
	}
}
