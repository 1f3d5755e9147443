/*
 * Declares custom-form service calls, each scoped to an organization id and wrapped in a
 * ServerResult: minting a token, listing forms and reference data, fetching either, and
 * submitting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;

namespace LannoDor.Client.Interfaces
{
    public interface ICustomFormServiceClient
    {
        Task<ServerResult<CustomFormTokenDTO>> MintToken(Guid organizationId);

        /// <summary>
        /// currentPage picks which page of the organization's forms comes back inside the paginated
        /// response.
        /// </summary>
        Task<ServerResult<PaginatedResponse<CustomFormDTO>>> ListForms(Guid organizationId, int currentPage);

        Task<ServerResult<CustomFormProjectFormDTO[]>> ListProjectForms(Guid organizationId, Guid projectId);

        /// <summary>
        /// The format argument selects the form in which the definition is requested.
        /// </summary>
        Task<ServerResult<CustomFormDefinitionDTO>> GetForm(Guid organizationId, long formId, CustomFormFormat format);

        Task<ServerResult<PaginatedResponse<CustomFormReferenceDataDTO>>> ListReferenceData(Guid organizationId, int currentPage);

        Task<ServerResult<CustomFormReferenceDataContentDTO>> GetReferenceData(Guid organizationId, long referenceDataId);

        /// <summary>
        /// Only this call takes a cancellation token, defaulting to none, and its result has no
        /// payload type.
        /// </summary>
        Task<ServerResult> SubmitForm(
            Guid organizationId,
            long formId,
            CustomFormSubmissionRequest submission,
            CancellationToken cancellationToken = default);
    }
}
