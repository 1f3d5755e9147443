/*
 * Drives the app's start and sign-in flow end to end and checks which screen it lands on. A
 * collection fixture makes sure an API answers at the configured base URL. It starts one in this
 * process only when nothing accepts a TCP connection there, and it stops only the one it started.
 * Each test builds a Setup over a fresh temporary data folder and starts it. It then steps view
 * models through their commands and waits on the presenter for the next screen.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LannoDor.Client.Interfaces;
using LannoDor.Core;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Platform;
using LannoDor.Settings;
using Microsoft.AspNetCore.Builder;
using MvvmCross.Navigation;
using Xunit;

namespace LannoDor.Tests
{
	// The API stand-in at the address Config.json names: the one .ci/run started, or else one
	// hosted in this process, with its seed file (stubs/ApiServer/seed.json).
	public class ApiStandIn : IAsyncLifetime
	{
		/// <summary>
		/// Stays null when an API was already listening, so DisposeAsync leaves that server
		/// running.
		/// </summary>
		private WebApplication _api;

		public async Task InitializeAsync()
		{
			var baseUrl = new AppSettings().BaseUrl;
			try
			{
				using var client = new TcpClient();
				// Only probes whether the port accepts a connection; a refused connection throws
				// SocketException and leads to hosting the API here.
				await client.ConnectAsync(baseUrl.Host, baseUrl.Port);
			}
			catch (SocketException)
			{
				_api = ApiHost.Build(Array.Empty<string>());
				await _api.StartAsync();
			}
		}

		public async Task DisposeAsync()
		{
			if (_api != null)
			{
				await _api.StopAsync();
			}
		}
	}

	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<ApiStandIn>
	{
	}

	// The app's start, as the host runs it through stubs/Platform's Setup.
	[Collection("App")]
	public class StartTests
	{
		internal const string SeededEmail = "ada@example.com";
		internal const string SeededPassword = "Lanno-Demo-1";
		internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

		/// <summary>
		/// A new GUID folder on each call keeps stored sign-in state from leaking between tests; a
		/// test shares a folder only to check a second start.
		/// </summary>
		internal static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "lannodor-tests", Guid.NewGuid().ToString("N"));

		internal static async Task<LoginViewModel> LoginScreen(Setup setup, string email = SeededEmail)
		{
			// Start must land on email selection, which holds only while the data folder has no
			// signed-in user.
			var emailSelection = Assert.IsType<EmailSelectionViewModel>(await setup.Start());
			emailSelection.Email = email;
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

			// A second Setup over the same folder must reach Home straight from Start, which shows
			// the first run's sign-in was persisted in that folder.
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
			// Polls every 100 ms up to 600 times, about the same 60 seconds as Wait, and stops as
			// soon as an error message appears.
			for (var i = 0; i < 600 && string.IsNullOrEmpty(login.ErrorMessage); i++)
			{
				await Task.Delay(100);
			}

			Assert.Equal(Strings.login_email_error_message, login.ErrorMessage);
			// The refused login must leave the user on this same login screen rather than
			// navigating anywhere.
			Assert.Same(login, setup.Presenter.Current);
		}

		[Fact]
		public async Task BackFromForgotPasswordWithoutLoginUnderItOpensALoginThatSignsIn()
		{
			var setup = new Setup(NewDataFolder());
			await setup.Start();
			// Opens forgot password straight after start, so no login screen sits beneath it when
			// going back.
			await setup.Resolve<IMvxNavigationService>().Navigate<ForgotPasswordViewModel, string>(SeededEmail);
			var forgotPassword = Assert.IsType<ForgotPasswordViewModel>(setup.Presenter.Current);

			forgotPassword.NavigateBackCommand.Execute(null);
			var login = Assert.IsType<LoginViewModel>(await setup.Presenter.WaitFor<LoginViewModel>(Wait));
			// Waits for the new login screen to finish initializing before its password is set and
			// the login command runs.
			await login.InitializeTask;
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);

			Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
		}

		[Fact]
		public async Task FieldEncryptionGivesEachValueItsOwnCiphertextAndStillReadsStoredOnes()
		{
			var setup = new Setup(NewDataFolder());
			await setup.Start();
			var encryption = setup.Resolve<IFieldEncryptionService>();

			var first = encryption.Encrypt(SeededEmail);
			var second = encryption.Encrypt(SeededEmail);

			// Two encryptions of the same text must differ, so each call cannot reuse one fixed IV
			// alone.
			Assert.NotEqual(first, second);
			Assert.Equal(SeededEmail, encryption.Decrypt(first));
			Assert.Equal(SeededEmail, encryption.Decrypt(second));
			// A value stored before, made with the stored key and IV alone.
			var storage = setup.Resolve<ISecureStorageService>();
			// Builds a value encrypted with only the stored key and IV under Aes defaults, so
			// Decrypt must accept both this form and its own per-call output.
			using var aes = Aes.Create();
			aes.Key = Convert.FromBase64String(await storage.GetValue("field_encryption_key"));
			aes.IV = Convert.FromBase64String(await storage.GetValue("field_encryption_iv"));
			var plain = Encoding.UTF8.GetBytes(SeededEmail);
			var stored = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
			Assert.Equal(SeededEmail, encryption.Decrypt(stored));
		}
	}
}
