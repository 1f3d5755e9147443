/*
 * Declares the contract for issue workflows in a project, covering the workflows themselves, their
 * statuses, priorities and types, and the comments, photos, linked documents, files and pins
 * attached to them. Additions and removals reach subscribers through two observables. Many write
 * methods take an optional modifiedOn timestamp and an optional database connection, so a caller
 * can run several writes on one connection. Sync is split into a per-project SyncDown and an
 * argument-free SyncUp.
 */
using System.Reactive.Subjects;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Shared;
using Document = LannoDor.Client.Entities.Document;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.History;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Interfaces;

/// <summary>
/// Issue workflows with their comments, photos, linked documents, files, pins and exports.
/// </summary>
public interface IWorkflowService
{
	Task<LannoDor.Client.Entities.Workflow.Workflow[]> GetWorkflows(Guid projectId);

	/// <summary>
	/// Narrows the GetWorkflows result to one workflow type id. Statuses and priorities below are
	/// keyed by the same project and type pair.
	/// </summary>
	Task<LannoDor.Client.Entities.Workflow.Workflow[]> GetWorkflowsByType(Guid projectId, Guid workflowTypeId);

	Task<LannoDor.Client.Entities.Workflow.Workflow> GetWorkflow(Guid workflowId);

	Task<LannoDor.Client.Entities.Workflow.Workflow> Create(Guid projectId);

	/// <summary>
	/// An optional database connection lets several updates share one transaction.
	/// </summary>
	Task Update(LannoDor.Client.Entities.Workflow.Workflow workflow, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null);

	IObservable<LannoDor.Client.Entities.Workflow.Workflow> ObserveWorkflowAdded();

	/// <summary>
	/// A removal carries only the workflow id, so subscribers must match it against workflows they
	/// already hold.
	/// </summary>
	IObservable<Guid> ObserveWorkflowRemoved();

	Task SyncDown(Guid projectId);

	/// <summary>
	/// Unlike SyncDown, this takes no project id, so its signature does not tie it to a single
	/// project.
	/// </summary>
	Task SyncUp();

	Task DeleteStructure(Account account);

	Task DeleteNonDirtyItems();

	Task DeleteWorkflowFilters();

	Task CleanDeletedProjects(IEnumerable<Guid> projectIds);

	Task<WorkflowStatus[]> GetStatuses(Guid projectId, Guid workflowTypeId);

	Task<WorkflowPriority[]> GetPriorities(Guid projectId, Guid workflowTypeId);

	Task<WorkflowType[]> GetTypes(Guid projectId);

	Task SyncDownWorkflowTypes(Guid projectId);

	/// <summary>
	/// silent set to true creates the comment without the usual notification.
	/// </summary>
	Task<WorkflowComment> CreateComment(Guid projectId, Guid workflowId, string content,
		ProjectCommentBadge badge, DateTimeOffset? createdOn = null, IDatabaseConnection? database = null,
		bool silent = false);

	Task<WorkflowSection> GetAvailableSections();

	/// <summary>
	/// The PDF export covers one workflow. The XLS export below covers a workflow type narrowed by
	/// list filters. Both return a bool.
	/// </summary>
	Task<bool> GeneratePdfExport(Guid projectId, Guid workflowId);

	Task<bool> GenerateXlsExport(Guid projectId, Guid workflowTypeId, WorkflowListFilters workflowFilters);

	Task<WorkflowPhoto[]> CreatePhotos(Guid projectId, Guid workflowId, ImageResult[] imageResults);

	Task<WorkflowPhoto> CreatePhoto(Guid projectId, Guid workflowId, ImageResult imageResult, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null);

	Task UpdatePhoto(WorkflowPhoto photo, DateTimeOffset? modifiedOn = null, IDatabaseConnection? database = null);
	
	/// <summary>
	/// Takes no database connection, unlike the file and pin deletes, so it cannot share a caller's
	/// connection.
	/// </summary>
	Task DeletePhoto(WorkflowPhoto photo);

	Task<WorkflowDocument[]> LinkDocuments(Guid workflowId, Client.Entities.Document[] selectedDocuments, IDatabaseConnection? database = null);

	Task UpdateDocument(WorkflowDocument linkedDocument);

	Task DeleteLinkedDocument(WorkflowDocument linkedDocument);

	/// <summary>
	/// Merges raw history entries into the aggregated form shown to users.
	/// </summary>
	WorkflowHistory[] GetAggregatedHistory(WorkflowHistory[] history);

	// Files
	Task<WorkflowFile[]> AttachFiles(Guid projectId, Guid workflowId, WorkflowFile[] files, IDatabaseConnection? database = null);
	/// <summary>
	/// Batch form of DeleteFile. Both accept the same optional connection.
	/// </summary>
	Task DeleteFiles(WorkflowFile[] file, IDatabaseConnection? database = null);
	Task DeleteFile(WorkflowFile file, IDatabaseConnection? database = null);

	// Pins
	Task<WorkflowPin> CreateWorkflowPin(Guid projectId, Guid workflowId, Guid documentId, int pageNumber, LannoDor.Client.Entities.Annotations.Point location,
		IDatabaseConnection? database = null, Guid? pinId = null);

	/// <summary>
	/// After creation, a pin is addressed by its id alone, while creating one needs the project,
	/// workflow, document, page and location. CreateWorkflowPin also takes an optional pinId.
	/// </summary>
	Task UpdateWorkflowPinPosition(Guid pinId, LannoDor.Client.Entities.Annotations.Point newLocation, IDatabaseConnection? database = null);

	Task DeleteWorkflowPin(Guid pinId, IDatabaseConnection? database = null);
	
	/// <summary>
	/// Looks pins up by workflow and returns a List. The next method looks them up by document and
	/// returns an array.
	/// </summary>
	Task<List<WorkflowPin>> GetWorkflowPins(Guid workflowId);
	
	Task<WorkflowPin[]> GetWorkflowPinsForDocument(Guid documentId);
	
	/// <summary>
	/// Returns the pins to include when a document is exported.
	/// </summary>
	Task<WorkflowPin[]> GetWorkflowPinsForExport(Guid documentId);
}
