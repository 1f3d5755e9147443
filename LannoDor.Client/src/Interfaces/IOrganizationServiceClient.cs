using LannoDor.Client.Entities;

namespace LannoDor.Client.Interfaces
{
    public interface IOrganizationServiceClient
    {
        Task<ServerResult<Organization[]>> GetOrganizations();

        Task<ServerResult<UsedPayment>> GetPaymentUsed();

        /// <summary>
        /// The modules the organization holds licences for.
        /// </summary>
        Task<ServerResult<LicensedModules>> GetLicensedModuleForOrganization(Guid organizationId);
    }
}
