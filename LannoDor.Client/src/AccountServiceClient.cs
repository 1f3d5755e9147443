/*
 * Wraps the account endpoints. Each method sends one request through the shared HttpClient and
 * passes the response task to ToServerResult, which gives the typed form when an Account comes
 * back. The paths are relative, so the HttpClient needs a base address before any call.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// The signed-in user's own account, under account/.
    /// </summary>
    public class AccountServiceClient
    {
        /// <summary>
        /// Kept exactly as given. No call here adds headers or cookies of its own, so the base
        /// address and whatever identity goes with a request come from how the caller set up this
        /// HttpClient.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AccountServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<Account>> GetAccount()
        {
            return _httpClient.GetAsync("account").ToServerResult<Account>();
        }

        /// <summary>
        /// A refusal carries the server's error codes in FieldErrors (e.g. "50001" for an e-mail
        /// already in use).
        /// </summary>
        public Task<ServerResult> CreateAccount(string firstName, string lastName, string email, string password, string twoLettersLanguageCode)
        {
            return _httpClient.PostAsJsonAsync("account", new CreateAccountRequest(firstName, lastName, email, password, twoLettersLanguageCode)).ToServerResult();
        }

        public Task<ServerResult> UpdateAccount(string firstName, string lastName, string twoLettersLanguageCode, Guid timezoneId)
        {
            // Only names, language and time zone are sent, and the e-mail and password stay out of
            // this body. The method PUTs to the same path that CreateAccount POSTs to.
            return _httpClient.PutAsJsonAsync("account", new UpdateAccountRequest(firstName, lastName, twoLettersLanguageCode, timezoneId)).ToServerResult();
        }

        public Task<ServerResult> UpdateAccountSettings(bool documentNavigationVisible, bool newMarkupsArePublic, bool newLayersArePublic)
        {
            // Sends all three flags in a single PUT, so a caller changing one setting must pass
            // the current values of the other two.
            return _httpClient.PutAsJsonAsync("account/settings", new UpdateAccountSettingsRequest(documentNavigationVisible, newMarkupsArePublic, newLayersArePublic)).ToServerResult();
        }

        public Task<ServerResult> DeleteAccount()
        {
            // The request carries no id, so which account is removed depends on the identity the
            // HttpClient sends with it.
            return _httpClient.DeleteAsync("account").ToServerResult();
        }
    }
}
