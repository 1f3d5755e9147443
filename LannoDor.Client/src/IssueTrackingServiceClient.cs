/*
 * Sends each issue tracking call as one HTTP request on a path built from the project's issues
 * root, then hands the pending response to ToServerResult, whose result the caller awaits. Reads
 * use GET, creates and actions use POST, edits use PUT and removals use DELETE, with small
 * anonymous objects as bodies where a call takes loose values. The five state changes share one
 * private helper that only swaps the action segment. The class holds no state beyond the injected
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// Every path is relative to the HttpClient's base address and sits under
    /// project/{projectId}/issues.
    /// </summary>
    public class IssueTrackingServiceClient : IIssueTrackingServiceClient
    {
        /// <summary>
        /// Every call goes through this client; its base address decides the host and the root that
        /// the relative paths below resolve against.
        /// </summary>
        private readonly HttpClient _httpClient;

        public IssueTrackingServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The path has no leading slash, so HttpClient joins it to the base address; by standard
        /// URI rules a base without a trailing '/' loses its last segment, e.g. a base ending in
        /// /api resolves to /project/{id}/issues, not /api/project/{id}/issues. A Guid's default
        /// text is hex digits and hyphens, so it needs no escaping.
        /// </summary>
        private static string Issues(Guid projectId) => $"project/{projectId}/issues";

        /// <summary>
        /// Without modifiedSince the whole structure comes back; with it, only what changed after
        /// it (sent as an ISO 8601 date).
        /// </summary>
        public Task<ServerResult<IssueStructure>> GetIssuesStructure(Guid projectId, DateTimeOffset? modifiedSince)
        {
            // The round-trip "o" format keeps the offset and seven fractional digits
            // (yyyy-MM-ddTHH:mm:ss.fffffffzzz). Escaping turns ':' into %3A and '+' into %2B;
            // without it, a '+' in the offset would be read in the query as a space.
            var query = modifiedSince.HasValue
                ? "?modifiedSince=" + Uri.EscapeDataString(modifiedSince.Value.ToString("o", CultureInfo.InvariantCulture))
                : string.Empty;
            // With no date the query is empty and the path ends at /structure.
            return _httpClient.GetAsync($"{Issues(projectId)}/structure{query}").ToServerResult<IssueStructure>();
        }

        public Task<ServerResult<Issue>> GetIssue(Guid projectId, Guid issueId)
        {
            return _httpClient.GetAsync($"{Issues(projectId)}/{issueId}").ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> CreateIssue(Issue issue)
        {
            // The path comes from the issue's own ProjectId, so that property must be set before
            // the call.
            return _httpClient.PostAsJsonAsync(Issues(issue.ProjectId), issue).ToServerResult<Issue>();
        }

        /// <summary>
        /// Changes one property of the issue, its value sent as text.
        /// </summary>
        public Task<ServerResult<Issue>> UpdateIssue(Guid projectId, Guid issueId, string propertyName, string value)
        {
            // EscapeDataString keeps the property name a single path segment: 'due date' is sent
            // as due%20date and a '/' as %2F. The value always travels as a string inside a {
            // Value } body.
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/{issueId}/properties/{Uri.EscapeDataString(propertyName)}", new { Value = value }).ToServerResult<Issue>();
        }

        public Task<ServerResult> DeleteIssue(Guid projectId, Guid issueId)
        {
            // Deleting the whole issue answers with a bare result, unlike the file and photo
            // deletes below, which answer with an Issue.
            return _httpClient.DeleteAsync($"{Issues(projectId)}/{issueId}").ToServerResult();
        }

        public Task<ServerResult<Issue>> UpdateIssueTasks(Guid projectId, Guid issueId, IssueTask[] issueTasks)
        {
            // Sends the full task array as the PUT body, so the request carries the complete list
            // rather than one change.
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/{issueId}/tasks", issueTasks).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> Complete(Guid projectId, Guid issueId, string comment, IList<SimpleIssuePhoto> photos)
        {
            // The comment and photos go in one body, so a completion and its photos arrive in a
            // single request.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/complete", new { Comment = comment, Photos = photos }).ToServerResult<Issue>();
        }

        /// <summary>
        /// Each of these five only picks the action segment and passes everything else to
        /// ChangeState.
        /// </summary>
        public Task<ServerResult<Issue>> Retract(Guid projectId, Guid issueId, string reason) => ChangeState(projectId, issueId, "retract", reason);

        public Task<ServerResult<Issue>> Reject(Guid projectId, Guid issueId, string reason) => ChangeState(projectId, issueId, "reject", reason);

        public Task<ServerResult<Issue>> Close(Guid projectId, Guid issueId, string reason) => ChangeState(projectId, issueId, "close", reason);

        public Task<ServerResult<Issue>> Reopen(Guid projectId, Guid issueId, string reason) => ChangeState(projectId, issueId, "reopen", reason);

        /// <summary>
        /// Unlike the other four actions, this segment has a hyphen, send-back.
        /// </summary>
        public Task<ServerResult<Issue>> SendBack(Guid projectId, Guid issueId, string reason) => ChangeState(projectId, issueId, "send-back", reason);

        /// <summary>
        /// Posts { Reason } to {issues}/{issueId}/{action}; e.g. Close on issue X posts to
        /// project/{projectId}/issues/X/close. The action comes only from the five fixed literals
        /// above, so it is not escaped.
        /// </summary>
        private Task<ServerResult<Issue>> ChangeState(Guid projectId, Guid issueId, string action, string reason)
        {
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/{action}", new { Reason = reason }).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> AddIssueComment(Guid projectId, Guid issueId, string comment, DateTimeOffset date)
        {
            // The caller's date is sent as given, next to the comment text.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/comments", new { Comment = comment, Date = date }).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> AddIssueFiles(Guid projectId, Guid issueId, IssueFile[] files)
        {
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/files", files).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> DeleteFile(Guid projectId, Guid issueId, Guid fileId)
        {
            // A DELETE that still answers with an Issue rather than a bare result; DeletePhoto
            // below does the same.
            return _httpClient.DeleteAsync($"{Issues(projectId)}/{issueId}/files/{fileId}").ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> AddIssuePhoto(IList<SimpleIssuePhoto> photos, Guid projectId, Guid issueId)
        {
            // The photo list is the whole body; the parameters put the photos before the ids,
            // unlike the other calls.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/photos", photos).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> UpdatePhotoDescription(Guid projectId, Guid issueId, Guid photoId, string description)
        {
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/{issueId}/photos/{photoId}", new { Description = description }).ToServerResult<Issue>();
        }

        public Task<ServerResult<Issue>> DeletePhoto(Guid projectId, Guid issueId, Guid photoId)
        {
            return _httpClient.DeleteAsync($"{Issues(projectId)}/{issueId}/photos/{photoId}").ToServerResult<Issue>();
        }

        public Task<ServerResult<IssueCustomFieldValueRelation>> CreateIssueCustomRelations(Guid projectId, Guid issueId, Guid relationId, Guid fieldId, Guid valueId)
        {
            // The caller picks the relation id and sends it with the field and value ids; the
            // answer is the relation, not the issue.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/{issueId}/custom-relations", new { Id = relationId, FieldId = fieldId, ValueId = valueId })
                .ToServerResult<IssueCustomFieldValueRelation>();
        }

        public Task<ServerResult<Issue>> UpdateIssueCustomRelations(Guid projectId, Guid issueId, Guid relationId, Guid? valueId)
        {
            // A null valueId goes out as a null ValueId in the body, and the answer is the whole
            // Issue.
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/{issueId}/custom-relations/{relationId}", new { ValueId = valueId }).ToServerResult<Issue>();
        }

        public Task<ServerResult<IssueCategory[]>> GetIssueCategories(Guid projectId)
        {
            return _httpClient.GetAsync($"{Issues(projectId)}/categories").ToServerResult<IssueCategory[]>();
        }

        public Task<ServerResult<IssueCategory>> CreateIssueCategory(Guid projectId, Guid categoryId, string acronym, string title)
        {
            // Creates send the caller-chosen id in the body, while updates put it in the path and
            // send only the editable fields.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/categories", new { Id = categoryId, Acronym = acronym, Title = title }).ToServerResult<IssueCategory>();
        }

        public Task<ServerResult<IssueCategory>> UpdateIssueCategory(Guid projectId, Guid categoryId, string acronym, string title)
        {
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/categories/{categoryId}", new { Acronym = acronym, Title = title }).ToServerResult<IssueCategory>();
        }

        public Task<ServerResult> DeleteIssueCategory(Guid projectId, Guid categoryId)
        {
            // Category, type, location and custom value deletes all answer with a bare
            // ServerResult.
            return _httpClient.DeleteAsync($"{Issues(projectId)}/categories/{categoryId}").ToServerResult();
        }

        public Task<ServerResult<IssueType[]>> GetIssueTypes(Guid projectId)
        {
            return _httpClient.GetAsync($"{Issues(projectId)}/types").ToServerResult<IssueType[]>();
        }

        public Task<ServerResult<IssueType>> CreateIssueType(Guid projectId, Guid typeId, string title)
        {
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/types", new { Id = typeId, Title = title }).ToServerResult<IssueType>();
        }

        public Task<ServerResult<IssueType>> UpdateIssueType(Guid projectId, Guid typeId, string title)
        {
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/types/{typeId}", new { Title = title }).ToServerResult<IssueType>();
        }

        public Task<ServerResult> DeleteIssueType(Guid projectId, Guid typeId)
        {
            return _httpClient.DeleteAsync($"{Issues(projectId)}/types/{typeId}").ToServerResult();
        }

        public Task<ServerResult<IssueLocation>> GetIssueLocation(Guid projectId, Guid locationId)
        {
            // Only locations can be read one at a time by id; categories and types come back only
            // as whole lists.
            return _httpClient.GetAsync($"{Issues(projectId)}/locations/{locationId}").ToServerResult<IssueLocation>();
        }

        public Task<ServerResult<IssueLocation>> CreateIssueLocation(Guid projectId, Guid locationId, string title)
        {
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/locations", new { Id = locationId, Title = title }).ToServerResult<IssueLocation>();
        }

        public Task<ServerResult<IssueLocation>> UpdateIssueLocation(Guid projectId, Guid locationId, string title)
        {
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/locations/{locationId}", new { Title = title }).ToServerResult<IssueLocation>();
        }

        public Task<ServerResult> DeleteIssueLocation(Guid projectId, Guid locationId)
        {
            return _httpClient.DeleteAsync($"{Issues(projectId)}/locations/{locationId}").ToServerResult();
        }

        public Task<ServerResult<IssueCustomValue>> GetIssueCustomValues(Guid projectId, Guid fieldId)
        {
            // The field id picks the path, and the fixed segment 'value' after it names that
            // field's custom value.
            return _httpClient.GetAsync($"{Issues(projectId)}/custom-fields/{fieldId}/value").ToServerResult<IssueCustomValue>();
        }

        public Task<ServerResult<IssueCustomValue>> CreateIssueCustomValue(Guid projectId, Guid valueId, Guid fieldId, string title)
        {
            // The field id travels in the body, and the path is the project-wide custom-values one
            // rather than one under the field.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/custom-values", new { Id = valueId, FieldId = fieldId, Title = title }).ToServerResult<IssueCustomValue>();
        }

        public Task<ServerResult<IssueCustomValue>> UpdateIssueCustomValue(Guid projectId, Guid valueId, string title)
        {
            // Only the value id and the new title are sent; the field set at creation is not
            // resent.
            return _httpClient.PutAsJsonAsync($"{Issues(projectId)}/custom-values/{valueId}", new { Title = title }).ToServerResult<IssueCustomValue>();
        }

        public Task<ServerResult> DeleteIssueCustomValue(Guid projectId, Guid valueId)
        {
            return _httpClient.DeleteAsync($"{Issues(projectId)}/custom-values/{valueId}").ToServerResult();
        }

        public Task<ServerResult<IssueExport>> ExportIssues(Guid projectId, Guid? folderId, IssueExportRequest request)
        {
            // The folder Guid goes into the query unescaped, since its default text is only hex
            // digits and hyphens; with no folder the query is empty.
            var query = folderId.HasValue ? $"?folderId={folderId.Value}" : string.Empty;
            // The export is a POST whose body is the request object exactly as given.
            return _httpClient.PostAsJsonAsync($"{Issues(projectId)}/export{query}", request).ToServerResult<IssueExport>();
        }
    }
}
