/*
 * Contract for biometric login: it checks hardware, setup and whether to prompt per Account, saves
 * and reads a password keyed by email, and runs the biometric check. Only
 * GetLocalizedBiometricDescription is synchronous.
 */
using LannoDor.Client.Entities;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IBiometricAuthenticationService
    {
        Task<bool> BiometricLoginShouldPromptUser(Account account);
        Task<bool> SetupBiometricLogin(string email);
        Task<bool> IsBiometricLoginSetupForUser(Account account);
        Task<bool> HasSavedBiometricPasswordForUser(string email);
        Task SaveBiometricPasswordForUser(string email, string password);
        Task<string> GetSavedBiometricPasswordForUser(string email);
        string GetLocalizedBiometricDescription();
        Task<bool> IsBiometricHardwareAvailable();
        Task<bool> AuthenticateWithBiometrics();
    }
}
