using MvvmCross.Localization;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations;

/// <summary>
/// Biometric sign-in backed by a password kept in secure storage under a key made from the prefix
/// and the account email.
/// </summary>
public abstract class BaseBiometricAuthenticationService : IBiometricAuthenticationService
{
	protected const string BiometricPasswordPrefix = "biometric-login-";
	protected readonly IMvxLanguageBinder _languageBinder;
	private readonly ICookiesAuthenticationService _cookiesAuthService;
	private readonly AccountService _accountService;
	private readonly IAsyncAlert _asyncAlert;
	protected readonly ISecureStorageService _secureStorageService;

	public BaseBiometricAuthenticationService(
		IMvxLanguageBinder languageBinder,
		ICookiesAuthenticationService cookiesAuthService,
		AccountService accountService,
		IAsyncAlert asyncAlert,
		ISecureStorageService secureStorageService)
	{
		_languageBinder = languageBinder;
		_cookiesAuthService = cookiesAuthService;
		_accountService = accountService;
		_asyncAlert = asyncAlert;
		_secureStorageService = secureStorageService;
	}

	/// <summary>
	/// Returns whether the user should be prompted to enable biometric authentication for the specified account.
	/// </summary>
	public async Task<bool> BiometricLoginShouldPromptUser(Account account)
	{
		// Only prompts when hardware is present and the account has no stored choice yet; a stored
		// true or false both suppress the prompt.
		var prompt = await IsBiometricHardwareAvailable();
		if (prompt)
			prompt = !(await _accountService.GetUseBiometricLogin(account)).HasValue;

		return prompt;
	}

	/// <summary>
	/// Setup and activate biometric authentication for the specified <paramref name="email"/> account.
	/// </summary>
	/// <param name="email">Account email to use for biometric authentication.</param>
	/// <returns><c>true</c> if biometric authentication is enabled successfully, otherwise <c>false</c>.</returns>
	public async Task<bool> SetupBiometricLogin(string email)
	{
		var isSetup = true;

		// An already saved password skips the prompt loop and goes straight to activation.
		if (!await HasSavedBiometricPasswordForUser(email))
		{
			var retry = true;

			// Loops until the password checks out offline, or the user cancels the prompt or
			// declines the retry alert.
			while (retry)
			{
				var enteredPassword = await _asyncAlert.Prompt(
					_languageBinder.GetText("biometric_enter_password_prompt_title"),
					_languageBinder.GetText("biometric_enter_password_prompt_message"),
					_languageBinder.GetText("ok"),
					_languageBinder.GetText("cancel"));

				// null => user canceled
				if (enteredPassword != null)
				{
					// The password is checked offline before being saved, so only a working
					// password is stored.
					isSetup = await _cookiesAuthService.SignInOffline(email, enteredPassword);

					// ask for password again to be entered
					if (!isSetup)
					{
						// Declining the retry leaves isSetup false, so activation below is
						// skipped.
						retry = await _asyncAlert.ShowSystem(
							_languageBinder.GetText("biometric_wrong_password_prompt_title"),
							_languageBinder.GetText("biometric_wrong_password_prompt_message"),
							_languageBinder.GetText("retry"),
							_languageBinder.GetText("cancel"));
					}
					// password works
					else
					{
						await SaveBiometricPasswordForUser(email, enteredPassword);

						retry = false;
					}
				}
				// user canceled
				else
				{
					retry = false;

					isSetup = false;
				}
			}
		}

		// Activation runs only with a verified or already saved password; its result becomes the
		// method's result.
		if (isSetup)
		{
			// call to activate biometric mechanism
			// won't re-prompt for password on success
			isSetup = await ActivateBiometrics(email);
		}

		return isSetup;
	}

	/// <summary>
	/// Determines whether the <paramref name="account"/> is setup for biometric login.
	/// Expects there is already a password previously stored (unencrypted) on this device.
	/// </summary>
	/// <param name="account">The account.</param>
	public async Task<bool> IsBiometricLoginSetupForUser(Account account)
	{
		// All three must hold; the short-circuit skips the storage read when hardware or the
		// account setting rules it out.
		return await IsBiometricHardwareAvailable()
			&& (await _accountService.GetUseBiometricLogin(account)) == true
			&& await HasSavedBiometricPasswordForUser(account.Email);
	}

	/// <summary>
	/// Determines whether the specified <param name="email"> account has
	/// password stored (unencrypted) on this device.
	/// </summary>
	/// <param name="email">The account email.</param>
	public virtual async Task<bool> HasSavedBiometricPasswordForUser(string email)
	{
		// Any stored value, even an empty string, counts as saved; only null means none.
		return await GetSavedBiometricPasswordForUser(email) != null;
	}

	/// <summary>
	/// Persists the account password (unencrypted) on this device.
	/// </summary>
	/// <param name="email">The account email.</param>
	/// <param name="password">The account decrypted password.</param>
	public virtual Task SaveBiometricPasswordForUser(string email, string password)
	{
		// Overwrites any earlier password saved for the same email.
		return _secureStorageService.SetValue(BiometricPasswordPrefix + email, password);
	}

	/// <summary>
	/// Gets the account password stored on this device.
	/// </summary>
	/// <param name="email">The account email.</param>
	/// <returns>The stored password, or <c>null</c> if none is stored.</returns>
	public virtual Task<string> GetSavedBiometricPasswordForUser(string email)
	{
		return _secureStorageService.GetValue(BiometricPasswordPrefix + email, null);
	}

	/// <summary>
	/// Should activate biometric option on platform.
	/// </summary>
	/// <param name="email">The account email for which biometrics shall be activated.</param>
	protected virtual Task<bool> ActivateBiometrics(string email) => AuthenticateWithBiometrics();

	public abstract string GetLocalizedBiometricDescription();
	public abstract Task<bool> IsBiometricHardwareAvailable();
	public abstract Task<bool> AuthenticateWithBiometrics();
}
