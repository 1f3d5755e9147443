/*
 * Undoes or redoes an annotation edit by writing the path, rotation and layer of the before or
 * after snapshots back onto annotations that still exist. Restore sorts each snapshot into one of
 * three routes. A workflow pin is moved through the workflow service to the first point of its
 * path. A loaded view model is reshaped in place, has its measures refreshed and is saved. An
 * active stored row that has no view model and sits on an active layer is merged with the
 * snapshot's shape and saved. Snapshots whose annotation or pin is gone are skipped.
 */
namespace LannoDor.Core.ViewModels.Viewer.Undo
{
	using LannoDor.Client.Entities;
	using LannoDor.Client.Entities.Annotations;
	using LannoDor.Client.Entities.Workflow;
	using LannoDor.Client.Helpers;
	using LannoDor.Core.Interfaces;
	using LannoDor.Core.ViewModels.Annotations;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	/// <summary>
	/// Reverts or reapplies an edit of annotations by writing the shape of their
	/// snapshots back onto the annotations that are still active.
	/// </summary>
	public class AnnotationEditAction : IUndoableAction
	{
		private readonly IAnnotationService _annotationService;
		private readonly IWorkflowService _workflowService;
		private readonly Annotation[] _before;
		private readonly Annotation[] _after;

		public AnnotationEditAction(IAnnotationService annotationService, IWorkflowService workflowService, Annotation[] before, Annotation[] after)
		{
			_annotationService = annotationService;
			_workflowService = workflowService;
			_before = before;
			_after = after;
		}

		/// <summary>
		/// Taken from the before snapshots, whichever direction is applied next.
		/// </summary>
		public IReadOnlyCollection<AnnotationType> AnnotationTypes
			=> _before.Select(a => a.AnnotationType).ToArray();

		public Task<bool> Undo()
			=> Restore(_before);

		public Task<bool> Redo()
			=> Restore(_after);

		private async Task<bool> Restore(Annotation[] snapshots)
		{
			// Pins are checked against the workflow pins of their documents, and other snapshots
			// against active stored rows; layers are looked up only for non-pin snapshots.
			Dictionary<Guid, Annotation> stored = await GetStoredAnnotations(snapshots);
			HashSet<Guid> existingPinIds = await GetExistingPinIds(snapshots);
			HashSet<Guid> activeLayerIds = await _annotationService.GetActiveLayerIds(snapshots.Where(s => !IsWorkflowPin(s)).Select(s => s.LayerId));

			List<AnnotationViewModel> restoredViewModels = new List<AnnotationViewModel>();
			List<Annotation> restoredPins = new List<Annotation>();
			List<Annotation> missingAnnotations = new List<Annotation>();

			foreach (Annotation snapshot in snapshots)
			{
				// Skips a non-pin whose row is missing or inactive, and a pin that no longer
				// exists on its document.
				if (IsWorkflowPin(snapshot) ? !existingPinIds.Contains(snapshot.Id) : !stored.ContainsKey(snapshot.Id))
				{
					continue;
				}

				AnnotationViewModel viewModel = _annotationService.FindAnnotation(snapshot.Id);
				if (viewModel != null)
				{
					_annotationService.UnselectAnnotation(viewModel);

					// If the layer differs and the view model can't be placed in the snapshot's
					// layer, the whole snapshot is dropped: no new shape and no save.
					if (viewModel.LayerId != snapshot.LayerId && !_annotationService.TryPlaceAnnotationInLayer(viewModel, snapshot.LayerId))
					{
						continue;
					}

					viewModel.Strokes = LannoDorMvxJsonConverter.Deserialize<Stroke[]>(snapshot.Path);
					viewModel.Rotation = snapshot.Rotation;
				}

				if (IsWorkflowPin(snapshot))
				{
					restoredPins.Add(snapshot);
				}
				else if (viewModel != null)
				{
					restoredViewModels.Add(viewModel);
				}
				else if (activeLayerIds.Contains(snapshot.LayerId))
				{
					// Reached only when no view model is loaded, so the stored row is merged
					// instead. Indexing stored can't throw here, because the skip check already
					// confirmed the id for every non-pin.
					missingAnnotations.Add(WithShapeOf(stored[snapshot.Id], snapshot));
				}
			}

			// Measures are recomputed from the new strokes before the view models are turned into
			// annotations for saving.
			_annotationService.RefreshMeasures(restoredViewModels);
			missingAnnotations.AddRange(restoredViewModels.Select(a => a.ToAnnotation()));

			foreach (Annotation pin in restoredPins)
			{
				// The pin's location is the first point of the first stroke; a missing stroke or
				// point leaves the pin where it is.
				Point location = LannoDorMvxJsonConverter.Deserialize<Stroke[]>(pin.Path)?.FirstOrDefault()?.Points?.FirstOrDefault();
				if (location != null)
				{
					await _workflowService.UpdateWorkflowPinPosition(pin.Id, location, null);
				}
			}

			// A single batch save covers both merged stored rows and refreshed view models.
			await _annotationService.AddOrUpdate(missingAnnotations.ToArray());

			// True if anything was saved or any pin was kept, even a pin that had no location to
			// move to.
			return missingAnnotations.Any() || restoredPins.Any();
		}

		/// <summary>
		/// Takes everything but the shape from the stored row and the shape from the snapshot.
		/// </summary>
		private static Annotation WithShapeOf(Annotation stored, Annotation snapshot)
		{
			// Mutates and returns the stored instance held in the dictionary rather than a copy.
			stored.Path = snapshot.Path;
			stored.Rotation = snapshot.Rotation;
			stored.LayerId = snapshot.LayerId;

			if (IsMeasure(stored))
			{
				stored.Data = WithMeasuredValuesOf(stored.Data, snapshot.Data);
			}

			return stored;
		}

		/// <summary>
		/// Copies the measured values of the snapshot onto the stored measurement data.
		/// </summary>
		private static string WithMeasuredValuesOf(string storedData, string snapshotData)
		{
			MeasureInfo stored = LannoDorMvxJsonConverter.Deserialize<MeasureInfo>(storedData ?? string.Empty);
			MeasureInfo snapshot = LannoDorMvxJsonConverter.Deserialize<MeasureInfo>(snapshotData ?? string.Empty);

			// If either side doesn't deserialize to a measure, the stored data is returned
			// unchanged.
			if (stored == null || snapshot == null)
			{
				return storedData;
			}

			// Only the measured strokes, perimeter and area come from the snapshot; every other
			// measure field keeps its stored value.
			stored.MeasuredStrokes = snapshot.MeasuredStrokes;
			stored.MeasuredPerimeter = snapshot.MeasuredPerimeter;
			stored.MeasuredArea = snapshot.MeasuredArea;

			return LannoDorMvxJsonConverter.Serialize(stored);
		}

		private async Task<Dictionary<Guid, Annotation>> GetStoredAnnotations(Annotation[] snapshots)
		{
			Guid[] annotationIds = snapshots.Where(s => !IsWorkflowPin(s)).Select(s => s.Id).ToArray();
			// Avoids a service call when every snapshot is a pin.
			if (!annotationIds.Any())
			{
				return new Dictionary<Guid, Annotation>();
			}

			Annotation[] stored = await _annotationService.GetAnnotations(annotationIds);
			// Inactive rows are dropped, and if the same id comes back twice, the first row wins.
			return stored
				.Where(a => a.IsActive)
				.GroupBy(a => a.Id)
				.ToDictionary(g => g.Key, g => g.First());
		}

		private async Task<HashSet<Guid>> GetExistingPinIds(Annotation[] snapshots)
		{
			HashSet<Guid> existingIds = new HashSet<Guid>();

			// One fetch per distinct document; for example, three pin snapshots on two documents
			// cost two calls.
			foreach (Guid documentId in snapshots.Where(IsWorkflowPin).Select(s => s.DocumentId).Distinct())
			{
				WorkflowPin[] pins = await _workflowService.GetWorkflowPinsForDocument(documentId);
				existingIds.UnionWith(pins.Select(p => p.Id));
			}

			return existingIds;
		}

		private static bool IsWorkflowPin(Annotation snapshot)
			=> snapshot.AnnotationType == AnnotationType.WorkflowPin;

		private static bool IsMeasure(Annotation annotation)
			=> annotation.AnnotationType == AnnotationType.Distance
				|| annotation.AnnotationType == AnnotationType.Perimeter
				|| annotation.AnnotationType == AnnotationType.Area
				|| annotation.AnnotationType == AnnotationType.MeasurementCount;
	}
}
