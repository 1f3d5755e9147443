/*
 * Wraps three GET routes of the API, two organization-wide and one for a single organization, and
 * hands each request task to ToServerResult so that callers get a ServerResult typed by the
 * expected JSON body.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// The user's organizations, under organizations/ and organization/{organizationId}/.
    /// </summary>
    public class OrganizationServiceClient : IOrganizationServiceClient
    {
        private readonly HttpClient _httpClient;

        public OrganizationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<Organization[]>> GetOrganizations()
        {
            return _httpClient.GetAsync("organizations").ToServerResult<Organization[]>();
        }

        public Task<ServerResult<UsedPayment>> GetPaymentUsed()
        {
            return _httpClient.GetAsync("organizations/payment").ToServerResult<UsedPayment>();
        }

        public Task<ServerResult<LicensedModules>> GetLicensedModuleForOrganization(Guid organizationId)
        {
            // The organization id goes into the route in the Guid's default hyphenated form, and
            // nothing checks that it is non-empty.
            return _httpClient.GetAsync($"organization/{organizationId}/licensed-modules").ToServerResult<LicensedModules>();
        }
    }
}
