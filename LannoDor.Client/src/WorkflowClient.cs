/*
 * Reads and writes the workflow data of one project through the API. Ten sync methods each join
 * the workflows root, a table segment and the query string that ClientHelper.GetSyncQueryString
 * makes from the row versions, then read the answer into that table's sync type; GetSyncMetadata
 * passes only the start version. Eight update methods PUT an array wrapped in a request body and
 * read back an UpdateResult, and two export methods POST and return a plain ServerResult with no
 * payload. The class holds only the HttpClient, so calls may come in any order.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Sync;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// Every path is relative to the HttpClient's base address and sits under
    /// project/{projectId}/workflows.
    /// </summary>
    public class WorkflowClient : IWorkflowClient
    {
        private readonly HttpClient _httpClient;

        public WorkflowClient(HttpClient httpClient)
        {
            // Stored as given and never disposed here; every route below is relative to its base
            // address.
            _httpClient = httpClient;
        }

        /// <summary>
        /// Gives "project/{projectId}/workflows" with no trailing slash, and the routes append
        /// "/segment" to it.
        /// </summary>
        private static string Root(Guid projectId) => $"project/{projectId}/workflows";

        public Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[] startRowVersion)
        {
            // Current and end row versions are null here, so only the start version shapes the
            // metadata query.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, null, null);
            return _httpClient.GetAsync($"{Root(projectId)}/sync/metadata{queryString}").ToServerResult<SyncMetadata>();
        }

        public Task<ServerResult<WorkflowSync>> GetWorkflows(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // The table segment is also "workflows", so the full route is
            // "project/{projectId}/workflows/workflows/sync" plus the query.
            return _httpClient.GetAsync($"{Root(projectId)}/workflows/sync{queryString}").ToServerResult<WorkflowSync>();
        }

        public Task<ServerResult<WorkflowStatusSync>> GetWorkflowStatuses(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Each sync below follows this shape; only the segment and the payload type change,
            // and both must match the server.
            return _httpClient.GetAsync($"{Root(projectId)}/statuses/sync{queryString}").ToServerResult<WorkflowStatusSync>();
        }

        public Task<ServerResult<WorkflowPrioritySync>> GetWorkflowPriorities(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/priorities/sync{queryString}").ToServerResult<WorkflowPrioritySync>();
        }

        public Task<ServerResult<WorkflowTypeSync>> GetWorkflowTypes(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/types/sync{queryString}").ToServerResult<WorkflowTypeSync>();
        }

        public Task<ServerResult<WorkflowCommentSync>> GetComments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/comments/sync{queryString}").ToServerResult<WorkflowCommentSync>();
        }

        public Task<ServerResult<WorkflowPhotoSync>> GetPhotos(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/photos/sync{queryString}").ToServerResult<WorkflowPhotoSync>();
        }

        public Task<ServerResult<WorkflowDocumentSync>> GetDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/documents/sync{queryString}").ToServerResult<WorkflowDocumentSync>();
        }

        public Task<ServerResult<WorkflowFileSync>> GetFiles(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/files/sync{queryString}").ToServerResult<WorkflowFileSync>();
        }

        public Task<ServerResult<WorkflowPinSync>> GetWorkflowPins(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Pins use the segment "pins", which is also the route that the UpdateWorkflowPins PUT
            // below writes to, without "/sync".
            return _httpClient.GetAsync($"{Root(projectId)}/pins/sync{queryString}").ToServerResult<WorkflowPinSync>();
        }

        public Task<ServerResult<WorkflowHistorySync>> GetHistory(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/history/sync{queryString}").ToServerResult<WorkflowHistorySync>();
        }

        public Task<ServerResult<UpdateResult>> Update(Guid projectId, Entities.Workflow.Workflow[] entities)
        {
            // The array is wrapped in an anonymous object, so the body is a JSON object whose
            // single property, Workflows, holds the array, not a bare array; the projectId is sent
            // only in the route.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/workflows", new { Workflows = entities }).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateComments(Guid projectId, WorkflowComment[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/comments", new { Comments = entities }).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateAssignees(Guid projectId, WorkflowAssignees[] entities)
        {
            // Comments above, Assignees here and Disciplines below are wrapped the same way, and
            // each property name is the key the server reads the array from.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/assignees", new { Assignees = entities }).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateDisciplines(Guid projectId, WorkflowDisciplines[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/disciplines", new { Disciplines = entities }).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdatePhotos(Guid projectId, WorkflowPhoto[] entities)
        {
            // From here on, the array goes into a named batch request type instead of an anonymous
            // object, and unlike the takeoff batches, no projectId is passed to it.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/photos", new WorkflowPhotosBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateDocuments(Guid projectId, WorkflowDocument[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/documents", new WorkflowDocumentsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateFiles(Guid projectId, WorkflowFile[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/files", new WorkflowFilesBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateWorkflowPins(Guid projectId, WorkflowPin[] entities)
        {
            // Pins are sent the same way, through WorkflowPinsBatchRequest.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/pins", new WorkflowPinsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult> GeneratePdfExport(Guid projectId, Guid workflowId)
        {
            // Asks the server to build a PDF for one workflow with an empty POST. The result is
            // the non-generic ServerResult, which carries no Payload, so callers learn only
            // whether the request succeeded.
            return _httpClient.PostAsync($"{Root(projectId)}/{workflowId}/export/pdf", null).ToServerResult();
        }

        public Task<ServerResult> GenerateXlsExport(Guid projectId, Guid workflowTypeId, WorkflowListFilters workflowFilters)
        {
            // The filters go as the JSON body, and the route is keyed by workflow type, not by a
            // single workflow; as with the PDF export, no result data comes back in the
            // ServerResult.
            return _httpClient.PostAsJsonAsync($"{Root(projectId)}/types/{workflowTypeId}/export/xls", workflowFilters).ToServerResult();
        }
    }
}
