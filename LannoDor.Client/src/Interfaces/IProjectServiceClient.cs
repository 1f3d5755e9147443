using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Sync;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// Client for the project service: structure, per-entity row-version sync, storage signatures,
    /// users, exports and licensing. Most calls wrap their result in ServerResult. The two
    /// signature calls return a bare string, and NotifyGenerateThumbnailJob returns no result.
    /// </summary>
    public interface IProjectServiceClient
    {
        /// <summary>
        /// Data Retrieval
        /// </summary>
        /// <param name="projectId">The Project whose resource we're trying to access</param>
        Task<ServerResult<ProjectStructure>> GetProjectStructure(System.DateTimeOffset? modifiedSince = null, System.DateTimeOffset? layersModifiedSince = null, System.DateTimeOffset? issuesModifiedSince = null, bool projectsOnly = false, System.Guid? projectId = null);
        /// <summary>
        /// This is a paged listing. pageSize defaults to 100, so a caller that omits it requests
        /// pages of 100 projects.
        /// </summary>
        Task<ServerResult<PaginatedResponse<Project>>> GetOrganizationsProjects(int page, int pageSize = 100);

        /// <summary>
        /// Get latest sync metadata
        /// </summary>
        /// <param name="startRowVersion">The Row Version from which to start verification. A value of null will result in a full verification.</param>
        Task<ServerResult<SyncMetadata>> GetProjectSyncMetadata(System.Guid projectId, byte[] startRowVersion);

        /// <summary>
        /// Row versions are passed as raw byte arrays. This call takes the same start, current and
        /// end triple as GetProjectVersions; see its remarks for why current can fall below end.
        /// </summary>
        Task<ServerResult<EntitySync<Folder>>> GetProjectFolders(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// Uses the same row-version triple as GetProjectFolders. The remarks below about deleting
        /// Documents mid-sync describe this entity's case.
        /// </summary>
        Task<ServerResult<EntitySync<Document>>> GetProjectDocuments(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <param name="startRowVersion">The Row Version from which to start syncing. A value of null will result in a full sync.</param>
        /// <param name="currentRowVersion">The Row Version that was last synced for the whole Project.</param>
        /// <param name="endRowVersion">The Row Version up to which we want to sync.</param>
        /// <remarks>The current Row Version is likely to be a higher number than the endRowVersion,
        /// but it is theoretically possible that the current Row Version will be lower,
        /// such as, for example, when deleting Documents in the middle of a project Sync.
        /// In such cases we still want to sync the deleted changes so that the Documents
        /// can be removed from local storage, but we do not want to sync the other non-deleted documents,
        /// because they would overlap with another sync. This is the reason behind this odd
        /// overlap in meaning between currentRowVersion and endRowVersion.</remarks>
        Task<ServerResult<EntitySync<Version>>> GetProjectVersions(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <param name="startRowVersion">The Row Version from which to start syncing. A value of null will result in a full sync.</param>
        /// <param name="currentRowVersion">The Row Version that was last synced for the whole Project.</param>
        /// <param name="endRowVersion">The Row Version up to which we want to sync.</param>
        /// <remarks>The current Row Version is likely to be a higher number than the endRowVersion,
        /// but it is theoretically possible that the current Row Version will be lower,
        /// such as, for example, when deleting Documents in the middle of a project Sync.
        /// In such cases we still want to sync the deleted changes so that the Documents
        /// can be removed from local storage, but we do not want to sync the other non-deleted documents,
        /// because they would overlap with another sync. This is the reason behind this odd
        /// overlap in meaning between currentRowVersion and endRowVersion.</remarks>
        Task<ServerResult<EntitySync<AnnotatedDocumentInfo>>> GetProjectDocumentAnnotationsInfo(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// Each issue-tracking entity type has its own sync call with the same start, current and
        /// end triple, so syncing all of them takes twelve requests.
        /// </summary>
        Task<ServerResult<EntitySync<Issue>>> GetProjectIssues(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueCategory>>> GetProjectIssueCategories(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueLocation>>> GetProjectIssueLocations(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueType>>> GetProjectIssueTypes(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssuePriority>>> GetProjectIssuePriorities(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueHistory>>> GetProjectIssueHistory(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueFile>>> GetProjectIssueFiles(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueTask>>> GetProjectIssueTasks(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueComment>>> GetProjectIssueComments(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssuePhoto>>> GetProjectIssuePhotos(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueCustomField>>> GetProjectIssueCustomFields(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<IssueCustomValue>>> GetProjectIssueCustomValues(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// Acquires a Shared Access Signature (SAS) for the Client to access resources in the Company's Azure Storage Blob.
        /// </summary>
        /// <returns>The SAS.</returns>
        /// <param name="projectId">The Project for with to acquire the SAS.</param>
        Task<string> GetSharedAccessSignature(System.Guid projectId);

        /// <summary>
        /// Acquires a Shared Access Signature (SAS) for the Client to Upload Blobs to the Company's Azure Storage Blob.
        /// </summary>
        /// <returns>The SAS.</returns>
        /// <param name="projectId">The Project for with to acquire the SAS.</param>
        Task<string> GetSharedAccessSignatureForResourceUploadBlob(System.Guid projectId, string path);

        /// <summary>
        /// Gets the users available for assignment within the given project.
        /// </summary>
        /// <returns>The users.</returns>
        /// <param name="projectId">The Project for which to acquire the Users.</param>
        /// <param name="includeDisabled">If set to <c>true</c> include disabled users.</param>
        Task<ServerResult<UserProject[]>> GetUsersForProject(System.Guid projectId, bool includeDisabled = true);

        /// <summary>
        /// Disciplines take the same row-version triple as the other sync calls.
        /// </summary>
        Task<ServerResult<EntitySync<Discipline>>> GetProjectDisciplines(System.Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        /// <summary>
        /// Export the specified Plugin data.
        /// </summary>
        /// <param name="projectId">The Project to Export</param>
        /// <param name="exportZip">The Archive with the data to export</param>
        Task<ServerResult<ExportArchiveResponse>> Export(System.Guid projectId, ExportArchive exportZip);
        Task<ServerResult<HyperlinkMigrationResponse>> GetHyperlinkMigrationData(System.Guid projectId);

        /// <summary>
        /// Returns a plain Task, so the caller learns nothing beyond completion or an exception.
        /// </summary>
        Task NotifyGenerateThumbnailJob(System.Guid projectId, System.Guid photoId);
        /// <summary>
        /// Licensing is queried per project.
        /// </summary>
        Task<ServerResult<LicensedModules>> GetLicensedModules(System.Guid projectId);
        /// <summary>
        /// Starts from a stamp id. GetStampExport takes an export id instead, so the two Guids are
        /// not interchangeable even though both calls return ExportStamp.
        /// </summary>
        Task<ServerResult<ExportStamp>> ExportStamp(System.Guid projectId, System.Guid stampId);
        Task<ServerResult<ExportStamp>> GetStampExport(System.Guid projectId, System.Guid exportId);
    }
}
