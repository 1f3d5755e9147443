using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// The signed-in user's own resources (custom stamps), under user/.
    /// </summary>
    public class UserResourceClient
    {
        private readonly HttpClient _httpClient;

        public UserResourceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// A token to read the user's resources in storage, or null when the server sends none.
        /// </summary>
        public async Task<string> GetSharedAccessSignatureForRead()
        {
            var result = await _httpClient.GetAsync("user/resources/sas").ToServerResult<string>();
            return result.IsSuccessful ? result.Payload : null;
        }

        /// <summary>
        /// A token to read another user's resources (e.g. their stamps on a shared document).
        /// </summary>
        public async Task<string> GetSharedAccessSignatureForRead(Guid userId)
        {
            var result = await _httpClient.GetAsync($"user/{userId}/resources/sas").ToServerResult<string>();
            return result.IsSuccessful ? result.Payload : null;
        }

        public async Task<string> GetSharedAccessSignatureForResourceUploadBlob(string path)
        {
            var result = await _httpClient.GetAsync($"user/resources/sas/upload?path={Uri.EscapeDataString(path ?? string.Empty)}").ToServerResult<string>();
            return result.IsSuccessful ? result.Payload : null;
        }

        public Task<ServerResult<UserStamp[]>> GetStamps()
        {
            return _httpClient.GetAsync("user/stamps").ToServerResult<UserStamp[]>();
        }

        /// <summary>
        /// Records a stamp whose image was uploaded under the given id.
        /// </summary>
        public Task<ServerResult<UserStamp>> CreateStamp(Guid stampId)
        {
            return _httpClient.PostAsJsonAsync("user/stamps", new CreateStampRequest { StampId = stampId }).ToServerResult<UserStamp>();
        }

        /// <summary>
        /// Starts turning an uploaded PDF stamp into an image.
        /// </summary>
        public Task<ServerResult<ExportStamp>> ExportStamp(Guid stampId)
        {
            return _httpClient.PostAsJsonAsync("user/stamps/exports", new ExportStampRequest { StampId = stampId }).ToServerResult<ExportStamp>();
        }

        public Task<ServerResult<ExportStamp>> GetStampExport(Guid exportId)
        {
            return _httpClient.GetAsync($"user/stamps/exports/{exportId}").ToServerResult<ExportStamp>();
        }

        public Task<ServerResult> DeleteStamp(Guid stampId)
        {
            return _httpClient.DeleteAsync($"user/stamps/{stampId}").ToServerResult();
        }
    }
}
