/*
 * Declares asynchronous server calls for workflows within a project. It covers a sync-metadata
 * query and windowed fetches of workflows and their statuses, priorities, types, comments, photos,
 * documents, files, pins and history. It also covers batch updates that push arrays of entities
 * back, and two export requests. Every method takes the project id first and wraps its reply in a
 * ServerResult inside a Task.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Sync;
using System;
using System.Threading.Tasks;


namespace LannoDor.Client.Interfaces
{
    public interface IWorkflowClient
    {
        Task<ServerResult<UpdateResult>> Update(System.Guid projectId, Entities.Workflow.Workflow[] entities);

        Task<ServerResult<WorkflowSync>> GetWorkflows(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        /// <summary>
        /// Takes only a start row version, while the fetch methods take start, current and end row
        /// versions.
        /// </summary>
        Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[] startRowVersion);
        Task<ServerResult<WorkflowStatusSync>> GetWorkflowStatuses(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<WorkflowPrioritySync>> GetWorkflowPriorities(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<WorkflowTypeSync>> GetWorkflowTypes(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<WorkflowCommentSync>> GetComments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<UpdateResult>> UpdateComments(Guid projectId, WorkflowComment[] entities);
        /// <summary>
        /// Assignees and disciplines have batch update calls here but no matching fetch method on
        /// this interface.
        /// </summary>
        Task<ServerResult<UpdateResult>> UpdateAssignees(Guid projectId, WorkflowAssignees[] assignees);
        Task<ServerResult<UpdateResult>> UpdateDisciplines(Guid projectId, WorkflowDisciplines[] disciplines);
        Task<ServerResult<WorkflowPhotoSync>> GetPhotos(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<UpdateResult>> UpdatePhotos(Guid projectId, WorkflowPhoto[] entities);
        Task<ServerResult<WorkflowDocumentSync>> GetDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<WorkflowFileSync>> GetFiles(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<WorkflowPinSync>> GetWorkflowPins(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<UpdateResult>> UpdateDocuments(Guid projectId, WorkflowDocument[] entities);
        
        /// <summary>
        /// Returns a ServerResult with no typed payload, unlike the fetch and update methods.
        /// </summary>
        Task<ServerResult> GeneratePdfExport(Guid projectId, Guid workflowId);

        /// <summary>
        /// Exports by workflow type rather than by a single workflow, narrowed by the given list
        /// filters.
        /// </summary>
        Task<ServerResult> GenerateXlsExport(Guid projectId, Guid workflowTypeId, WorkflowListFilters workflowFilters);

        Task<ServerResult<WorkflowHistorySync>> GetHistory(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<UpdateResult>> UpdateFiles(Guid projectId, WorkflowFile[] entities);

        Task<ServerResult<UpdateResult>> UpdateWorkflowPins(Guid projectId, WorkflowPin[] entities);
    }
}
