/*
 * Wraps the organization-scoped custom form endpoints over an injected HttpClient, using relative
 * paths that depend on its base address. Most methods issue a single GET or POST and map the
 * response into a typed ServerResult through the ToServerResult extension. Submission builds a
 * multipart body of text fields and files and interprets the response itself. It treats 502
 * specially and converts any exception into an error result instead of throwing.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Client
{
    public class CustomFormServiceClient : ICustomFormServiceClient
    {
        private readonly HttpClient _httpClient;

        public CustomFormServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<CustomFormTokenDTO>> MintToken(Guid organizationId)
        {
            // Posting null content sends an empty body, so the organization id in the path is the
            // only input.
            return _httpClient.PostAsync($"organization/{organizationId}/custom-forms-token", null).ToServerResult<CustomFormTokenDTO>();
        }

        public Task<ServerResult<PaginatedResponse<CustomFormDTO>>> ListForms(Guid organizationId, int currentPage)
        {
            return _httpClient.GetAsync($"organization/{organizationId}/custom-forms?currentPage={currentPage}").ToServerResult<PaginatedResponse<CustomFormDTO>>();
        }

        public Task<ServerResult<CustomFormProjectFormDTO[]>> ListProjectForms(Guid organizationId, Guid projectId)
        {
            return _httpClient.GetAsync($"organization/{organizationId}/custom-forms/projects/{projectId}/forms").ToServerResult<CustomFormProjectFormDTO[]>();
        }

        public Task<ServerResult<CustomFormDefinitionDTO>> GetForm(Guid organizationId, long formId, CustomFormFormat format)
        {
            // The enum member name is sent lower-cased, so a member named Xyz would go out as
            // format=xyz.
            var formatSegment = format.ToString().ToLowerInvariant();
            return _httpClient.GetAsync($"organization/{organizationId}/custom-forms/{formId}?format={formatSegment}").ToServerResult<CustomFormDefinitionDTO>();
        }

        public Task<ServerResult<PaginatedResponse<CustomFormReferenceDataDTO>>> ListReferenceData(Guid organizationId, int currentPage)
        {
            return _httpClient.GetAsync($"organization/{organizationId}/custom-forms/reference-data?currentPage={currentPage}").ToServerResult<PaginatedResponse<CustomFormReferenceDataDTO>>();
        }

        public Task<ServerResult<CustomFormReferenceDataContentDTO>> GetReferenceData(Guid organizationId, long referenceDataId)
        {
            return _httpClient.GetAsync($"organization/{organizationId}/custom-forms/reference-data/{referenceDataId}").ToServerResult<CustomFormReferenceDataContentDTO>();
        }

        public async Task<ServerResult> SubmitForm(Guid organizationId, long formId, CustomFormSubmissionRequest submission, CancellationToken cancellationToken = default)
        {
            try
            {
                // The form id is formatted with the invariant culture so the path segment does not
                // depend on the device's regional settings.
                var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"organization/{organizationId}/custom-forms/{formId.ToString(CultureInfo.InvariantCulture)}/submissions")
                {
                    Content = BuildSubmissionContent(submission)
                };
                // Asking for JSON and marking the call as XMLHttpRequest shape how the server
                // formats its reply to this request.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");

                var response = await _httpClient.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return new ServerResult(response, null, null);
                }

                // On 502 the body is read as a bare error code string and trimmed of surrounding
                // whitespace, instead of being parsed by FromResponse.
                if (response.StatusCode == System.Net.HttpStatusCode.BadGateway)
                {
                    var errorCode = await response.Content.ReadAsStringAsync(cancellationToken);
                    return new ServerResult(response, null, errorCode.Trim());
                }

                return await ServerResult.FromResponse(response);
            }
            catch (Exception e)
            {
                // Exceptions, including cancellation through cancellationToken, come back as an
                // error result, so callers only inspect the ServerResult.
                return ServerResult.FromError(e);
            }
        }

        /// <summary>
        /// Builds the multipart body with one text part per field, keyed by field name, followed by
        /// one binary part per attached file.
        /// </summary>
        private static MultipartFormDataContent BuildSubmissionContent(CustomFormSubmissionRequest submission)
        {
            var content = new MultipartFormDataContent();

            foreach (var field in submission.Fields)
            {
                // Null values become empty strings, so every field key is still present in the
                // submitted form.
                content.Add(new StringContent(field.Value ?? string.Empty, Encoding.UTF8), field.Key);
            }

            foreach (var file in submission.Files)
            {
                var fileContent = new ByteArrayContent(file.Content);
                // A missing or unparseable content type falls back to application/octet-stream so
                // each file part always carries a media type.
                fileContent.Headers.ContentType =
                    MediaTypeHeaderValue.TryParse(file.ContentType, out var mediaType)
                        ? mediaType
                        : new MediaTypeHeaderValue("application/octet-stream");

                // The part name is the file's content GUID wrapped in double braces, so a GUID g
                // is sent as "{{g}}", and the original file name becomes the part's filename.
                content.Add(fileContent, "{{" + file.ContentGuid + "}}", file.FileName);
            }

            return content;
        }
    }
}
