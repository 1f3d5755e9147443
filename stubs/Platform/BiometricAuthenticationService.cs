// Stands for the platform's IBiometricAuthenticationService (on the core's
// BaseBiometricAuthenticationService): the desktop stand-in has no fingerprint or face reader.
using MvvmCross.Localization;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;

namespace LannoDor.Platform;

public class BiometricAuthenticationService : BaseBiometricAuthenticationService
{
    public BiometricAuthenticationService(IMvxLanguageBinder languageBinder, ICookiesAuthenticationService cookiesAuthService,
        AccountService accountService, IAsyncAlert asyncAlert, ISecureStorageService secureStorageService)
        : base(languageBinder, cookiesAuthService, accountService, asyncAlert, secureStorageService)
    {
    }

    public override string GetLocalizedBiometricDescription() => _languageBinder.GetText("fingerprint");

    public override Task<bool> IsBiometricHardwareAvailable() => Task.FromResult(false);

    public override Task<bool> AuthenticateWithBiometrics() => Task.FromResult(false);
}
