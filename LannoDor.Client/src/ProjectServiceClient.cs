/*
 * Builds the routes of the project API and turns each answer into a ServerResult through
 * ToServerResult. Most project tables come through one private GetSync helper, which joins a
 * project route, an entity segment and the query string that ClientHelper.GetSyncQueryString makes
 * from three row versions; the sync metadata call passes only the start version.
 * GetProjectStructure assembles its own optional query, and two token methods unwrap the result to
 * a plain string or null. The class keeps no state besides the HttpClient, so calls may come in
 * any order.
 */
using System.Globalization;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Client
{
    /// <summary>
    /// Project data, under projects/ and project/{projectId}/. The row-version syncs all take the
    /// query string of ClientHelper.GetSyncQueryString.
    /// </summary>
    public class ProjectServiceClient : IProjectServiceClient
    {
        private readonly HttpClient _httpClient;

        public ProjectServiceClient(HttpClient httpClient)
        {
            // The HttpClient is stored as given and never disposed here. Its base address must
            // hold the API root, since every route below is relative, and a base address not
            // ending in '/' would lose its last segment when a route is resolved against it.
            _httpClient = httpClient;
        }

        /// <summary>
        /// Gives "project/" plus the Guid in its default hyphenated form, with no slash at the end,
        /// so callers add "/segment" themselves.
        /// </summary>
        private static string Project(Guid projectId) => $"project/{projectId}";

        /// <summary>
        /// Writes the offset in the round-trip "o" format with the invariant culture, so the text
        /// does not depend on the machine's culture, then percent-encodes it: an offset such as
        /// +02:00 becomes %2B02%3A00, where an unescaped '+' would be read as a space by the
        /// server.
        /// </summary>
        private static string Date(DateTimeOffset value) => Uri.EscapeDataString(value.ToString("o", CultureInfo.InvariantCulture));

        public Task<ServerResult<ProjectStructure>> GetProjectStructure(DateTimeOffset? modifiedSince = null, DateTimeOffset? layersModifiedSince = null, DateTimeOffset? issuesModifiedSince = null, bool projectsOnly = false, Guid? projectId = null)
        {
            // Each filter is added only when set, in a fixed order, so the server gets only the
            // ones it was given; for example, projectsOnly true with a projectId gives
            // "projects/structure?projectsOnly=true&projectId=<guid>".
            var query = new List<string>();
            if (modifiedSince.HasValue)
                query.Add("modifiedSince=" + Date(modifiedSince.Value));
            if (layersModifiedSince.HasValue)
                query.Add("layersModifiedSince=" + Date(layersModifiedSince.Value));
            if (issuesModifiedSince.HasValue)
                query.Add("issuesModifiedSince=" + Date(issuesModifiedSince.Value));
            if (projectsOnly)
                query.Add("projectsOnly=true");
            if (projectId.HasValue)
                query.Add("projectId=" + projectId.Value);
            // With no filter set, the route stays "projects/structure" with no bare '?'.
            var queryString = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
            return _httpClient.GetAsync($"projects/structure{queryString}").ToServerResult<ProjectStructure>();
        }

        public Task<ServerResult<PaginatedResponse<Project>>> GetOrganizationsProjects(int page, int pageSize = 100)
        {
            // page and pageSize go into the query unchecked, so zero or negative values reach the
            // server as they are; pageSize is 100 unless given.
            return _httpClient.GetAsync($"projects?page={page}&pageSize={pageSize}").ToServerResult<PaginatedResponse<Project>>();
        }

        public Task<ServerResult<SyncMetadata>> GetProjectSyncMetadata(Guid projectId, byte[] startRowVersion)
        {
            // Only the start row version goes into the metadata query; current and end are passed
            // as null.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, null, null);
            return _httpClient.GetAsync($"{Project(projectId)}/sync/metadata{queryString}").ToServerResult<SyncMetadata>();
        }

        /// <summary>
        /// Shared by every table sync below. The entities string is the route segment, so
        /// GetSync&lt;Issue&gt;(id, "issues", ...) calls "project/{id}/issues/sync" plus the query,
        /// and T picks the type the EntitySync payload is read into. The segment and T must match
        /// the server's route, as nothing here checks them.
        /// </summary>
        private Task<ServerResult<EntitySync<T>>> GetSync<T>(Guid projectId, string entities, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Project(projectId)}/{entities}/sync{queryString}").ToServerResult<EntitySync<T>>();
        }

        public Task<ServerResult<EntitySync<Folder>>> GetProjectFolders(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<Folder>(projectId, "folders", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<Document>>> GetProjectDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<Document>(projectId, "documents", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<Version>>> GetProjectVersions(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<Version>(projectId, "versions", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<AnnotatedDocumentInfo>>> GetProjectDocumentAnnotationsInfo(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<AnnotatedDocumentInfo>(projectId, "document-annotations-info", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<Issue>>> GetProjectIssues(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<Issue>(projectId, "issues", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueCategory>>> GetProjectIssueCategories(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueCategory>(projectId, "issue-categories", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueLocation>>> GetProjectIssueLocations(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueLocation>(projectId, "issue-locations", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueType>>> GetProjectIssueTypes(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueType>(projectId, "issue-types", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssuePriority>>> GetProjectIssuePriorities(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssuePriority>(projectId, "issue-priorities", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueHistory>>> GetProjectIssueHistory(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueHistory>(projectId, "issue-history", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueFile>>> GetProjectIssueFiles(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueFile>(projectId, "issue-files", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueTask>>> GetProjectIssueTasks(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueTask>(projectId, "issue-tasks", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueComment>>> GetProjectIssueComments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueComment>(projectId, "issue-comments", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssuePhoto>>> GetProjectIssuePhotos(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssuePhoto>(projectId, "issue-photos", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueCustomField>>> GetProjectIssueCustomFields(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueCustomField>(projectId, "issue-custom-fields", startRowVersion, currentRowVersion, endRowVersion);

        public Task<ServerResult<EntitySync<IssueCustomValue>>> GetProjectIssueCustomValues(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<IssueCustomValue>(projectId, "issue-custom-values", startRowVersion, currentRowVersion, endRowVersion);

        /// <summary>
        /// Each wrapper above, and this one, only fixes the segment and the type, so adding a table
        /// means one more line of this shape.
        /// </summary>
        public Task<ServerResult<EntitySync<Discipline>>> GetProjectDisciplines(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
            => GetSync<Discipline>(projectId, "disciplines", startRowVersion, currentRowVersion, endRowVersion);

        /// <summary>
        /// The token as the server sends it (a JSON string), or null when it sends none or fails.
        /// </summary>
        public async Task<string> GetSharedAccessSignature(Guid projectId)
        {
            var result = await _httpClient.GetAsync($"{Project(projectId)}/sas").ToServerResult<string>();
            // The ServerResult is dropped, so a caller cannot tell a failed request from a
            // successful one whose payload is null; both give null.
            return result.IsSuccessful ? result.Payload : null;
        }

        public async Task<string> GetSharedAccessSignatureForResourceUploadBlob(Guid projectId, string path)
        {
            // A null path is sent as an empty one, giving "sas/upload?path=", and any other path
            // is percent-encoded, so '/' becomes %2F.
            var result = await _httpClient.GetAsync($"{Project(projectId)}/sas/upload?path={Uri.EscapeDataString(path ?? string.Empty)}").ToServerResult<string>();
            return result.IsSuccessful ? result.Payload : null;
        }

        public Task<ServerResult<UserProject[]>> GetUsersForProject(Guid projectId, bool includeDisabled = true)
        {
            // The flag is written as lowercase true or false by hand, because bool.ToString would
            // give True or False.
            return _httpClient.GetAsync($"{Project(projectId)}/users?includeDisabled={(includeDisabled ? "true" : "false")}").ToServerResult<UserProject[]>();
        }

        public Task<ServerResult<ExportArchiveResponse>> Export(Guid projectId, ExportArchive exportZip)
        {
            // The export request goes as the JSON body of a POST, and the answer is read as
            // ExportArchiveResponse.
            return _httpClient.PostAsJsonAsync($"{Project(projectId)}/export", exportZip).ToServerResult<ExportArchiveResponse>();
        }

        public Task<ServerResult<HyperlinkMigrationResponse>> GetHyperlinkMigrationData(Guid projectId)
        {
            return _httpClient.GetAsync($"{Project(projectId)}/hyperlink-migration").ToServerResult<HyperlinkMigrationResponse>();
        }

        /// <summary>
        /// Throws when the server cannot be reached or refuses.
        /// </summary>
        public async Task NotifyGenerateThumbnailJob(Guid projectId, Guid photoId)
        {
            // Unlike the other methods, this one does not use ToServerResult: it awaits the raw
            // response, and the POST carries no content.
            var response = await _httpClient.PostAsync($"{Project(projectId)}/photos/{photoId}/thumbnail-job", null);
            response.EnsureSuccessStatusCode();
        }

        public Task<ServerResult<LicensedModules>> GetLicensedModules(Guid projectId)
        {
            return _httpClient.GetAsync($"{Project(projectId)}/licensed-modules").ToServerResult<LicensedModules>();
        }

        public Task<ServerResult<ExportStamp>> ExportStamp(Guid projectId, Guid stampId)
        {
            // Starts an export with an empty POST body, and the ExportStamp that comes back is
            // read like any other payload. GetStampExport below looks one up by its export id,
            // which is a different id from stampId.
            return _httpClient.PostAsync($"{Project(projectId)}/stamps/{stampId}/export", null).ToServerResult<ExportStamp>();
        }

        public Task<ServerResult<ExportStamp>> GetStampExport(Guid projectId, Guid exportId)
        {
            return _httpClient.GetAsync($"{Project(projectId)}/stamps/exports/{exportId}").ToServerResult<ExportStamp>();
        }
    }
}
