using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// One document: its data, revisions, calibration, smartlinks and exports.
    /// </summary>
    public interface IDocumentServiceClient
    {
        Task<ServerResult<Document>> GetDocument(Guid documentId);

        Task<ServerResult<LatestRevisionDTO>> GetDocumentLatestRevision(Guid documentId);

        Task<ServerResult<Version>> GetVersion(Guid projectId, Guid versionId);

        Task<ServerResult> UpdateCalibration(Guid documentId, decimal? calibrationRatio, UnitType calibrationUnitType);

        Task<ServerResult<LayersRepresentation>> GetLayersForDocuments(SyncDocumentRequest request);

        /// <summary>
        /// Changes since modifiedSince, or everything without it.
        /// </summary>
        Task<ServerResult<LayersRepresentation>> GetLayersForDocument(Guid documentId, DateTimeOffset? modifiedSince);

        Task<ServerResult> UpdateLayers(LayersUpdateObject layers);

        Task<ServerResult<SmartlinksRepresentation>> GetSmartlinksForDocuments(SyncDocumentRequest request);

        /// <summary>
        /// From the row version when given, else from modifiedSince, else all of them.
        /// </summary>
        Task<ServerResult<SmartlinksRepresentation>> GetSmartlinksForDocument(Guid documentId, byte[] rowVersion, DateTimeOffset? modifiedSince);

        Task<ServerResult> CreateSmartlink(Smartlink smartlink);

        Task<ServerResult> UpdateSmartlink(Smartlink smartlink);

        Task<ServerResult> DeleteSmartlinks(Guid documentId, DeleteSmartlinksRequest request);

        /// <summary>
        /// Starts a PDF export of the document (one page when page is given) with the chosen
        /// layers, issues and workflow pins drawn on it.
        /// </summary>
        Task<ServerResult<ExportPdf>> ExportDocument(Guid documentId, int? page, IList<Guid> layerIds, IList<Guid> issueAnnotationIds, string mimeType = null, IList<Guid> workflowPinIds = null);

        Task<ServerResult<ExportPdf>> GetExportPdf(Guid documentId, Guid exportId);

        Task<ServerResult<IssueExport>> ExportIssues(Guid documentId, IssueExportRequest request);
    }
}
