/*
 * Offers to turn biometric sign-in on or off for the signed-in account and closes itself once a
 * choice has been stored. Enabling first runs the platform setup for the account's email and
 * stores the setting only when that setup succeeds.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels
{
	public class BiometricPromptViewModel : BaseViewModel
	{
		private readonly IBiometricAuthenticationService _biometricService;

		private ICommand? _enableBiometricLoginCommand;
		private ICommand? _disableBiometricLoginCommand;

		public ICommand EnableBiometricLoginCommand => _enableBiometricLoginCommand ??= new MvvmCross.Commands.MvxAsyncCommand(EnableBiometricLogin);
		public ICommand DisableBiometricLoginCommand => _disableBiometricLoginCommand ??= new MvvmCross.Commands.MvxAsyncCommand(DisableBiometricLogin);

		public string BiometricDescription => _biometricService.GetLocalizedBiometricDescription();

		public BiometricPromptViewModel(IBiometricAuthenticationService biometricService)
		{
			_biometricService = biometricService;
		}

		/// <summary>
		/// A failed or refused setup leaves the screen open and the stored setting untouched, so
		/// the user can retry or pick the disable command instead.
		/// </summary>
		private async Task EnableBiometricLogin()
		{
			var success = await _biometricService.SetupBiometricLogin(AccountService.Account.Email);
			if (success)
			{
				await SaveBiometricLoginSetting(true);
				CloseCommand.ExecuteIfPossible();
			}
		}

		private async Task DisableBiometricLogin()
		{
			await SaveBiometricLoginSetting(false);
			CloseCommand.ExecuteIfPossible();
		}

		private Task SaveBiometricLoginSetting(bool enabled)
			=> AccountService.SetUseBiometricLogin(enabled);
	}
}
