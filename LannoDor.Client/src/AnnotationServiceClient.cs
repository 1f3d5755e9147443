using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// Incremental reads of a project's annotation data. Paths are relative to the HttpClient's base
    /// address and sit under project/{projectId}/annotations.
    /// </summary>
    public class AnnotationServiceClient
    {
        private readonly HttpClient _httpClient;

        public AnnotationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<FolderLayersStructure>> GetFolderLayers(Guid projectId, byte[] rowVersion, DateTimeOffset? modifiedSince)
        {
            return _httpClient.GetAsync($"project/{projectId}/annotations/folder-layers{GetQueryString(rowVersion, modifiedSince)}")
                .ToServerResult<FolderLayersStructure>();
        }

        public Task<ServerResult<PhotoAnnotationsStructure>> GetPictureAnnotations(Guid projectId, byte[] rowVersion, DateTimeOffset? modifiedSince)
        {
            return _httpClient.GetAsync($"project/{projectId}/annotations/photos{GetQueryString(rowVersion, modifiedSince)}")
                .ToServerResult<PhotoAnnotationsStructure>();
        }

        /// <summary>
        /// The row version goes as upper-case hex and the date as ISO 8601; a missing one is left out,
        /// so a first sync asks for everything.
        /// </summary>
        private static string GetQueryString(byte[] rowVersion, DateTimeOffset? modifiedSince)
        {
            var parts = new List<string>();
            if (rowVersion != null)
                parts.Add("rowVersion=" + Convert.ToHexString(rowVersion));
            if (modifiedSince.HasValue)
                parts.Add("modifiedSince=" + Uri.EscapeDataString(modifiedSince.Value.ToString("o", CultureInfo.InvariantCulture)));
            return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
        }
    }
}
