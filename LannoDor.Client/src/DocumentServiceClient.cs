/*
 * Calls the document service through one HttpClient: reading a document, its latest revision or a
 * project version, setting calibration, syncing and updating layers and smartlinks, and starting
 * and fetching exports. Doc builds the single-document routes under document/{id}. Calls that span
 * several documents post a request object to documents/. Incremental reads send a modifiedSince
 * time or, for smartlinks, a row version as query parameters. Each call hands its response task to
 * ToServerResult.
 */
using System.Globalization;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Client
{
    /// <summary>
    /// Routes under document/{documentId}/ (and documents/ for several at once).
    /// </summary>
    public class DocumentServiceClient : IDocumentServiceClient
    {
        private readonly HttpClient _httpClient;

        public DocumentServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The prefix for single-document routes. Smartlink create and update take the document id
        /// from the smartlink itself rather than from a parameter.
        /// </summary>
        private static string Doc(Guid documentId) => $"document/{documentId}";

        public Task<ServerResult<Document>> GetDocument(Guid documentId)
        {
            return _httpClient.GetAsync(Doc(documentId)).ToServerResult<Document>();
        }

        public Task<ServerResult<LatestRevisionDTO>> GetDocumentLatestRevision(Guid documentId)
        {
            return _httpClient.GetAsync($"{Doc(documentId)}/latest-revision").ToServerResult<LatestRevisionDTO>();
        }

        public Task<ServerResult<Version>> GetVersion(Guid projectId, Guid versionId)
        {
            // Versions are addressed by project and version id, not through the document prefix.
            return _httpClient.GetAsync($"project/{projectId}/versions/{versionId}").ToServerResult<Version>();
        }

        public Task<ServerResult> UpdateCalibration(Guid documentId, decimal? calibrationRatio, UnitType calibrationUnitType)
        {
            // The body is an anonymous object carrying the ratio, which may be null, and the unit
            // type together in one PUT.
            return _httpClient.PutAsJsonAsync($"{Doc(documentId)}/calibration", new { CalibrationRatio = calibrationRatio, CalibrationUnitType = calibrationUnitType }).ToServerResult();
        }

        public Task<ServerResult<LayersRepresentation>> GetLayersForDocuments(SyncDocumentRequest request)
        {
            return _httpClient.PostAsJsonAsync("documents/layers/sync", request).ToServerResult<LayersRepresentation>();
        }

        public Task<ServerResult<LayersRepresentation>> GetLayersForDocument(Guid documentId, DateTimeOffset? modifiedSince)
        {
            // The time is written in round-trip "o" form with the invariant culture, then escaped,
            // because the "+" of an offset would otherwise read as a space in a query. Passing no
            // time sends no query string.
            var query = modifiedSince.HasValue
                ? "?modifiedSince=" + Uri.EscapeDataString(modifiedSince.Value.ToString("o", CultureInfo.InvariantCulture))
                : string.Empty;
            return _httpClient.GetAsync($"{Doc(documentId)}/layers{query}").ToServerResult<LayersRepresentation>();
        }

        public Task<ServerResult> UpdateLayers(LayersUpdateObject layers)
        {
            return _httpClient.PostAsJsonAsync("documents/layers", layers).ToServerResult();
        }

        public Task<ServerResult<SmartlinksRepresentation>> GetSmartlinksForDocuments(SyncDocumentRequest request)
        {
            return _httpClient.PostAsJsonAsync("documents/smartlinks/sync", request).ToServerResult<SmartlinksRepresentation>();
        }

        public Task<ServerResult<SmartlinksRepresentation>> GetSmartlinksForDocument(Guid documentId, byte[] rowVersion, DateTimeOffset? modifiedSince)
        {
            // The row version takes priority: when both values are given, only rowVersion is sent
            // and modifiedSince is dropped. It goes as upper-case hex, so bytes 0x0A 0xFF become
            // "0AFF". Passing neither value sends no query string.
            var query = rowVersion != null
                ? "?rowVersion=" + Convert.ToHexString(rowVersion)
                : modifiedSince.HasValue
                    ? "?modifiedSince=" + Uri.EscapeDataString(modifiedSince.Value.ToString("o", CultureInfo.InvariantCulture))
                    : string.Empty;
            return _httpClient.GetAsync($"{Doc(documentId)}/smartlinks{query}").ToServerResult<SmartlinksRepresentation>();
        }

        public Task<ServerResult> CreateSmartlink(Smartlink smartlink)
        {
            // The route comes from the smartlink's DocumentId, and the whole smartlink is the
            // body.
            return _httpClient.PostAsJsonAsync($"{Doc(smartlink.DocumentId)}/smartlinks", smartlink).ToServerResult();
        }

        public Task<ServerResult> UpdateSmartlink(Smartlink smartlink)
        {
            // PUTs to the smartlink's own id under its document, with both ids taken from the
            // object.
            return _httpClient.PutAsJsonAsync($"{Doc(smartlink.DocumentId)}/smartlinks/{smartlink.Id}", smartlink).ToServerResult();
        }

        public Task<ServerResult> DeleteSmartlinks(Guid documentId, DeleteSmartlinksRequest request)
        {
            // Deletion is a POST to a "delete" sub-path with the request as its body, not an HTTP
            // DELETE.
            return _httpClient.PostAsJsonAsync($"{Doc(documentId)}/smartlinks/delete", request).ToServerResult();
        }

        public Task<ServerResult<ExportPdf>> ExportDocument(Guid documentId, int? page, IList<Guid> layerIds, IList<Guid> issueAnnotationIds, string mimeType = null, IList<Guid> workflowPinIds = null)
        {
            // Copies the arguments into an ExportPdfRequest field by field. mimeType and
            // workflowPinIds are null when the caller omits them.
            var request = new ExportPdfRequest
            {
                Page = page,
                LayerIds = layerIds,
                IssueAnnotationIds = issueAnnotationIds,
                MimeType = mimeType,
                WorkflowPinIds = workflowPinIds,
            };
            // Returns an ExportPdf for the new export. GetExportPdf reads one again by its
            // document id and export id.
            return _httpClient.PostAsJsonAsync($"{Doc(documentId)}/exports", request).ToServerResult<ExportPdf>();
        }

        public Task<ServerResult<ExportPdf>> GetExportPdf(Guid documentId, Guid exportId)
        {
            return _httpClient.GetAsync($"{Doc(documentId)}/exports/{exportId}").ToServerResult<ExportPdf>();
        }

        public Task<ServerResult<IssueExport>> ExportIssues(Guid documentId, IssueExportRequest request)
        {
            // Issue exports post their own request to issues/export and return an IssueExport
            // rather than an ExportPdf.
            return _httpClient.PostAsJsonAsync($"{Doc(documentId)}/issues/export", request).ToServerResult<IssueExport>();
        }
    }
}
