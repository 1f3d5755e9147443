/*
 * Pulls layer, annotation and annotation-group changes for a set of documents from the document
 * service into the user's local database, asking only for changes since each document's stored
 * last-synced time. Several documents are fetched in pages and merged, dropping items whose id is
 * already held, while a single document uses its own request. After a successful fetch the sync
 * times are saved, active items are inserted or updated and inactive ones deleted, and image
 * annotations can have their photos downloaded. Workflow pin helpers build pin display data from
 * locally stored workflow, type and status records, and send a pin's first point to the workflow
 * service.
 */
using System.Diagnostics;
using System.Reactive.Subjects;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Database;
using LannoDor.Database.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Logging;
using LannoDor.Settings;
using AnnotationType = LannoDor.Client.Entities.Annotations.AnnotationType;
using Task = System.Threading.Tasks.Task;
using Layer = LannoDor.Client.Entities.Layer;
using Document = LannoDor.Client.Entities.Document;
using WorkflowType = LannoDor.Client.Entities.Workflow.WorkflowType;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
	#region Sync Down

	/// <summary>
	/// Either every page is fetched successfully or nothing is written locally. When several
	/// documents are given, the multi-document request is used; exactly one uses the
	/// single-document request. An empty id list returns before the database is touched beyond
	/// nothing at all.
	/// </summary>
	private async Task SyncDown(IDatabaseConnection userDb, IEnumerable<Guid> documentIds, bool downloadAnnotationsRelatedContent = false)
	{
		// Materialised once so the count check and the later loops don't enumerate the caller's
		// sequence again.
		var ids = documentIds.ToArray();

		var documentCount = ids.Length;
		if (documentCount == 0)
		{
			return;
		}

		var documentLayerSyncInfoRepo = await userDb.GetRepository<DocumentLayerSyncInfo>();
		var documentLayerSyncInfos = new List<DocumentLayerSyncInfo>();
		var layersRepresentation = new LayersRepresentation();

		bool isSuccessful = false;

		if (documentCount > 1)
		{
			// One query loads sync info for all requested ids; a document with no stored record
			// gets a null ModifiedSince in the request.
			var syncInfos = await documentLayerSyncInfoRepo.AsQueryable().ToListAsync(ids, (query, list) => query.Where(info => list.Contains(info.DocumentId)));

			var request = new SyncDocumentRequest();
			foreach (var docId in ids)
			{
				var syncInfo = syncInfos.FirstOrDefault(x => x.DocumentId == docId);
				request.Documents.Add(new SyncDocumentRequest.DocumentToSync
				{
					DocumentId = docId,
					ModifiedSince = syncInfo?.LastSynced
				});
			}

			// Pages are cut from the full document list: with a page size of 50 and 120 documents,
			// i takes 0, 1 and 2, giving pages of 50, 50 and 20.
			for (var i = 0; i * Constants.Requests.PageSize < request.Documents.Count; i++)
			{
				var pagedRequest = new SyncDocumentRequest
				{
					Documents = request.Documents.Skip(i * Constants.Requests.PageSize).Take(Constants.Requests.PageSize).ToArray()
				};

				var response = await _documentServiceClient.GetLayersForDocuments(pagedRequest);
				// Overwritten on every page, so a failure on a later page leaves it false after
				// the break and the check below discards the data already collected from earlier
				// pages too.
				isSuccessful = response.IsSuccessful;
				if (response.IsSuccessful)
				{
					// Ids already merged from earlier pages are removed from this page's payload
					// before appending, so an item returned for two pages is kept once, in its
					// first-received form.
					var annotationGrpIds = layersRepresentation.AnnotationGroups.Select(d => d.Id).ToList();
					var annotationIds = layersRepresentation.Annotations.Select(d => d.Id).ToList();
					var layerIds = layersRepresentation.Layers.Select(d => d.Id).ToList();

					response.Payload.AnnotationGroups.RemoveAll(d => annotationGrpIds.Contains(d.Id));
					response.Payload.Annotations.RemoveAll(d => annotationIds.Contains(d.Id));
					response.Payload.Layers.RemoveAll(d => layerIds.Contains(d.Id));

					layersRepresentation.AnnotationGroups.AddRange(response.Payload.AnnotationGroups);
					layersRepresentation.Annotations.AddRange(response.Payload.Annotations);
					layersRepresentation.Layers.AddRange(response.Payload.Layers);
					// Every document in this page is stamped with this page's server RequestDate,
					// so each page's documents can carry a different time.
					documentLayerSyncInfos.AddRange(pagedRequest.Documents.Select(d => new DocumentLayerSyncInfo
					{
						DocumentId = d.DocumentId,
						LastSynced = response.Payload.RequestDate
					}));
				}
				else
				{
					break;
				}
			}
		}
		else
		{
			var documentId = ids.First();
			var syncInfo = await documentLayerSyncInfoRepo.AsQueryable().Where(x => x.DocumentId == documentId).FirstOrDefaultAsync();
			var response = await _documentServiceClient.GetLayersForDocument(documentId, syncInfo?.LastSynced);
			isSuccessful = response.IsSuccessful;
			if (response.IsSuccessful)
			{
				// The single-document payload is used as is, with no dedup step.
				layersRepresentation = response.Payload;
				documentLayerSyncInfos = ids.Select(d => new DocumentLayerSyncInfo
				{
					DocumentId = d,
					LastSynced = response.Payload.RequestDate
				}).ToList();
			}
		}

		if (!isSuccessful)
		{
			_logger.Error("SyncDown: Failure when requesting update");
			return;
		}

		_logger.Trace($"SyncDown: Received {layersRepresentation.Layers.Count} layers / {layersRepresentation.Annotations.Count} annotations");

		// Saved before any layer or annotation is written and even when nothing changed, so the
		// next sync asks only for changes after this request's date.
		await documentLayerSyncInfoRepo.InsertOrUpdateAll(documentLayerSyncInfos);

		// With nothing received, the repositories below are not opened.
		var modified = layersRepresentation.Layers.Any() || layersRepresentation.Annotations.Any() || layersRepresentation.AnnotationGroups.Any();
		if (!modified)
		{
			_logger.Trace("SyncDown: Already up to date or no layers/annotations");
			return;
		}

		var layerRepo = await userDb.GetRepository<Layer>();
		// Null entries are counted only for the trace log and are otherwise skipped.
		var layersNull = layersRepresentation.Layers.Where(x => x == null);
		var layersNotNull = layersRepresentation.Layers.Where(x => x != null).ToArray();
		// IsActive decides the action: active items are upserted, inactive ones are deleted by Id.
		var layersToAddOrUpdate = layersNotNull.Where(x => x.IsActive).ToArray();
		var layersToRemove = layersNotNull.Where(x => !x.IsActive).ToArray();
		_logger.Trace($"SyncDown: Received {layersNull.Count()} null layers when syncing");
		_logger.Trace($"SyncDown: Updating {layersToAddOrUpdate.Length} layers");
		await layerRepo.InsertOrUpdateAll(layersToAddOrUpdate);
		_logger.Trace($"SyncDown: Removing {layersToRemove.Length} layers");
		await layerRepo.DeleteAll(layersToRemove, x => x.Id);

		var annotationRepo = await userDb.GetRepository<Annotation>();
		var annotationsNull = layersRepresentation.Annotations.Where(x => x == null);
		var annotationsNotNull = layersRepresentation.Annotations.Where(x => x != null).ToArray();
		var annotationsToAddOrUpdate = annotationsNotNull.Where(x => x.IsActive).ToArray();
		var annotationsToRemove = annotationsNotNull.Where(x => !x.IsActive).ToArray();
		_logger.Trace($"SyncDown: Received {annotationsNull.Count()} null annotations when syncing");
		_logger.Trace($"SyncDown: Updating {annotationsToAddOrUpdate.Length} annotations");
		await annotationRepo.InsertOrUpdateAll(annotationsToAddOrUpdate);
		_logger.Trace($"SyncDown: Removing {annotationsToRemove.Length} annotations");
		await annotationRepo.DeleteAll(annotationsToRemove, x => x.Id);

		// Related content is fetched only when the caller asked for it and only for annotations
		// that were upserted, not removed ones.
		if (downloadAnnotationsRelatedContent && annotationsToAddOrUpdate.Any())
		{
			await DownloadRelatedContent(annotationsToAddOrUpdate);
		}

		// Annotation groups follow the same null-skip and IsActive split as layers and
		// annotations, applied after them.
		var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();
		var annotationGroupsNull = layersRepresentation.AnnotationGroups.Where(x => x == null);
		var annotationGroupsNotNull = layersRepresentation.AnnotationGroups.Where(x => x != null).ToArray();
		var annotationsGroupsToAddOrUpdate = annotationGroupsNotNull.Where(x => x.IsActive).ToArray();
		var annotationGroupsToRemove = annotationGroupsNotNull.Where(x => !x.IsActive).ToArray();
		_logger.Trace($"SyncDown: Received {annotationGroupsNull.Count()} null annotations when syncing");
		_logger.Trace($"SyncDown: Updating {annotationsGroupsToAddOrUpdate.Length} annotations");
		await annotationGroupRepo.InsertOrUpdateAll(annotationsGroupsToAddOrUpdate);
		_logger.Trace($"SyncDown: Removing {annotationGroupsToRemove.Length} annotations");
		await annotationGroupRepo.DeleteAll(annotationGroupsToRemove, x => x.Id);

		_logger.Trace("SyncDown: Finished");
	}

	private async Task DownloadRelatedContent(Annotation[] annotations)
	{
		// Only image annotations are handed to the photo service.
		var photos = annotations.Safe().Where(a => a.AnnotationType == AnnotationType.Image).ToArray();

		await _photoService.Value.DownloadOfflinePhotos(photos);
	}

	#endregion

	#region Workflow Pin Helper Methods

	private WorkflowPinInfo CreateWorkflowPinInfo(Guid workflowId, Workflow workflow, WorkflowType workflowType, WorkflowStatus workflowStatus)
	{
		// Shown as the number when either the workflow or its type is missing.
		var workflowNumber = "...";
		if (workflow != null && workflowType != null)
		{
			// The number is padded to at least four digits but never cut: prefix "ABC" with number
			// 7 gives "ABC-0007", and 12345 gives "ABC-12345".
			workflowNumber = $"{workflowType.Prefix}-{workflow.Number.ToString().PadLeft(4, '0')}";
		}

		// The icon name lower-cases the singular type name with spaces turned to underscores, so
		// "Site Issue" becomes "icon_workflow_site_issue"; without a type the name falls back to
		// "Workflow" and the icon is null.
		return new WorkflowPinInfo
		{
			WorkflowId = workflowId,
			WorkflowNumber = workflowNumber,
			WorkflowStatusColor = workflowStatus?.Color,
			WorkflowStatusBorderColor = workflowStatus?.BorderColor,
			WorkflowIconName = workflowType != null ? $"icon_workflow_{workflowType.NameSingular.Replace(" ", "_").ToLower()}" : null,
			WorkflowTypeName = workflowType?.NameSingular ?? "Workflow",
			WorkflowTypeId = workflowType?.Id,
			WorkflowStatusId = workflow?.ProjectWorkflowStatusId,
			WorkflowStatusType = workflowStatus?.Type,
			AssigneeIds = workflow?.ProjectUserAssigneeIds ?? Array.Empty<Guid>(),
			RaisedById = workflow?.ProjectUserRaisedById,
			DueDate = workflow?.DateRequired,
			DisciplineIds = workflow?.DisciplineIds ?? Array.Empty<Guid>(),
			CostImpact = workflow?.CostImpact,
			ScheduleImpact = workflow?.ScheduleImpact,
			OpenedDate = workflow?.DateOpened,
			ClosedDate = workflow?.DateClosed
		};
	}

	/// <summary>
	/// Does nothing for annotations that are not workflow pins or have no first point; otherwise
	/// only the first point is sent as the pin position.
	/// </summary>
	internal async Task SyncWorkflowPinPosition(AnnotationViewModel annotation)
	{
		if (annotation.AnnotationType != AnnotationType.WorkflowPin)
			return;

		var firstPoint = annotation.GetFirstPoint();

		if (firstPoint == null)
			return;

		await _workflowService.UpdateWorkflowPinPosition(annotation.Id, firstPoint, null).Safe();
	}

	/// <summary>
	/// Reads only the local database, so it works offline; it returns without changing
	/// WorkflowPinInfo when the annotation is not a pin or the workflow is not stored locally.
	/// </summary>
	public async Task UpdateWorkflowPinAnnotation(AnnotationViewModel annotation, Guid workflowId)
	{
		if (annotation.AnnotationType != AnnotationType.WorkflowPin)
		{
			return;
		}

		// Load workflow data (offline compatible - no API call)
		var db = await GetUserDb();
		var workflowRepo = await db.GetRepository<Workflow>();
		var workflowTypeRepo = await db.GetRepository<WorkflowType>();
		var workflowStatusRepo = await db.GetRepository<WorkflowStatus>();

		var workflow = await workflowRepo.Get(workflowId);

		if (workflow is null)
			return;

		// Load workflow type and status if available
		WorkflowType? workflowType = null;
		WorkflowStatus? workflowStatus = null;

		// A missing type or status id, or a record not found for it, leaves the value null, and
		// CreateWorkflowPinInfo falls back for each affected field.
		if (workflow.ProjectWorkflowTypeId.HasValue)
		{
			workflowType = await workflowTypeRepo.Get(workflow.ProjectWorkflowTypeId.Value);
		}

		if (workflow.ProjectWorkflowStatusId.HasValue)
		{
			workflowStatus = await workflowStatusRepo.Get(workflow.ProjectWorkflowStatusId.Value);
		}

		// Restore in-memory workflow pin info
		annotation.WorkflowPinInfo = CreateWorkflowPinInfo(workflowId, workflow, workflowType, workflowStatus);
	}

	#endregion

	/// <summary>
	/// True when the current account's id is not allowed to select the layer, so it needs an
	/// account to be set.
	/// </summary>
	private bool IsLayerNotSelectableByUser(LayerViewModel l) => !l.CanBeSelectedByUser(_accountService.Account.Id);

	/// <summary>
	/// Pairs an annotation id with the layer id it is recorded as having had originally.
	/// </summary>
	private class AnnotationLayerChange
	{
		public Guid AnnotationId { get; set; }
		public Guid OriginalLayerId { get; set; }
	}

	/// <summary>
	/// Pairs an annotation id with its recorded original group id and colour.
	/// </summary>
	private class AnnotationGroupChange
	{
		public Guid AnnotationId { get; set; }
		public Guid OriginalGroupId { get; set; }
		public int OriginalColor { get; set; }
	}

	/// <summary>
	/// Pairs a document with a layer id.
	/// </summary>
	private class DocumentLayerReference
	{
		public Document Document { get; set; }
		public Guid LayerId { get; set; }
	}
}
