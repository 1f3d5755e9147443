/*
 * Pastes copied annotations onto the open page, onto every other page, or onto every other current
 * document in the folder, and handles selection, multi-select mode and redraw requests. Each paste
 * path filters CopiedAnnotations and builds one new view model per target through
 * DuplicateAnnotationForPaste. It then saves each copy with an AddOrUpdate that is not awaited,
 * and publishes the whole batch once through the subject returned by ObserveAnnotationsPasted. The
 * bulk paths choose target layers by whether the source layer is the private default, the public
 * default or a connected layer. Selection changes end in RefreshSelectedAnnotations so the
 * selected-set and count observers stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.IssueTracking;
using Document = LannoDor.Client.Entities.Document;
using Rectangle = LannoDor.Client.Entities.Annotations.Rectangle;
using Size = LannoDor.Client.Entities.Annotations.Size;

namespace LannoDor.Core.Services
{
	public partial class AnnotationService : IAnnotationService
	{
		/// <summary>
		/// Pastes onto the selected layer so that the first copy's top-left point lands on
		/// destinationPoint, and shifts every later copy by that same delta so the group keeps its
		/// layout.
		/// </summary>
		public async Task PasteAnnotation(Point destinationPoint, bool withDelta = false, bool unSelectAfter = true)
		{
			// Annotations flagged CannotBeCopied still pass this filter in measure mode when they
			// are measures.
			var copiedAnnotations = CopiedAnnotations.Where(a => !a.CannotBeCopied || IsMeasureMode && a.IsMeasure)
			                                         .ToArray();

			if (copiedAnnotations.None())
			{
				return;
			}

			var positionDelta = new Point();
			var pastedAnnotations = new List<AnnotationViewModel>();

			foreach (var copiedAnnotation in copiedAnnotations)
			{
				// A null result means no document is open or an issue copy failed; that annotation
				// is skipped.
				var pastedAnnotation = await DuplicateAnnotationForPaste(copiedAnnotation, SelectedLayer.Id);

				if (pastedAnnotation == null)
				{
					continue;
				}

				pastedAnnotation.Layer.Annotations.Add(pastedAnnotation);

				var (pastedPointX, pastedPointY) = pastedAnnotation.TopLeftPoint;

				// The delta is taken only from the first copied annotation. If that one is skipped
				// by the continue above, positionDelta stays (0,0) and the later copies keep their
				// source coordinates.
				if (copiedAnnotations[0] == copiedAnnotation)
				{
					positionDelta = destinationPoint.Delta(new Point(pastedPointX, pastedPointY));
					FocusedAnnotation = pastedAnnotation;

					if (withDelta)
					{
						// With withDelta, the stored _delta offset is added on top, so a
						// same-document paste does not land exactly over its source.
						positionDelta.X += _delta.X;
						positionDelta.Y += _delta.Y;
					}
				}

				pastedAnnotation.Move(positionDelta);
				// Reset after the move so the copy does not stay flagged as moving.
				pastedAnnotation.IsMoving = false;

				// The save is not awaited, so the loop continues while it runs.
				AddOrUpdate(pastedAnnotation.ToAnnotation()).FireAndForget();
				pastedAnnotations.Add(pastedAnnotation);

				// In measure mode with several copies, none are selected. A single copy, or any
				// copy outside measure mode, is selected.
				if (!IsMeasureMode || copiedAnnotations.Length == 1)
				{
					pastedAnnotation.SetState(AnnotationState.Selected);
				}

				if (pastedAnnotation.IsMeasure)
				{
					// Measure copies refresh their group's measure data and are announced to
					// measure-added subscribers.
					UpdateMeasureGroups(null, pastedAnnotation.Group.Id);
					_measureAnnotationAddedSubject.OnNext(pastedAnnotation);
				}
			}

			NotifyAnnotationsPasted(pastedAnnotations);

			// The keyboard paste passes false here, so its copies stay selected.
			if (unSelectAfter)
			{
				UnselectAnnotations(MyAnnotations);
			}

			// This counts the filtered copied annotations, not the copies that were actually
			// pasted.
			if (copiedAnnotations.Count() > 1 && !IsMeasureMode)
			{
				EnableMultiSelect();
			}

			_annotationManager.SetContainersAnimationState(false, "Main");

			RefreshSelectedAnnotations();
		}

		/// <summary>
		/// Copies each annotation onto the matching layer of every other page. No Move is applied,
		/// so the copies keep their source coordinates. Unlike the single paste, this has no
		/// measure-mode exception to the CannotBeCopied filter.
		/// </summary>
		public async Task PasteAnnotationOnAllPages()
		{
			var copiedAnnotations = CopiedAnnotations.Where(a => !a.CannotBeCopied)
			                                         .ToArray();

			if (copiedAnnotations.None())
			{
				return;
			}

			var pastedAnnotations = new List<AnnotationViewModel>();

			foreach (var copiedAnnotation in copiedAnnotations)
			{
				// Except drops the source layer, so the page the annotation came from gets no
				// second copy.
				var pageLayerIds = (await GetAllPagesPasteTargetLayerIds(copiedAnnotation.Layer))
				                   .Safe()
				                   .Except([ copiedAnnotation.LayerId ])
				                   .ToArray();

				foreach (var pageLayerId in pageLayerIds)
				{
					// This overload takes the document open in the viewer, so only the layer id
					// differs from one page to the next.
					var pastedAnnotation = await DuplicateAnnotationForPaste(copiedAnnotation, pageLayerId);

					if (pastedAnnotation == null)
					{
						continue;
					}

					AddOrUpdate(pastedAnnotation.ToAnnotation(), true).FireAndForget();
					pastedAnnotations.Add(pastedAnnotation);
				}

				// This runs once per copied annotation. Repeated calls do nothing further because
				// EnableMultiSelect returns early when already in multiple selection.
				if (copiedAnnotations.Count() > 1)
				{
					EnableMultiSelect();
				}

				_annotationManager.SetContainersAnimationState(false, "Main");

				RefreshSelectedAnnotations();
			}

			NotifyAnnotationsPasted(pastedAnnotations);
		}

		/// <summary>
		/// Like the all-pages paste, but each target is a layer in another folder document.
		/// Rotation and size are taken from that document.
		/// </summary>
		public async Task PasteAnnotationOnAllFolderDocuments()
		{
			var copiedAnnotations = CopiedAnnotations.Where(a => !a.CannotBeCopied)
			                                         .ToArray();

			if (copiedAnnotations.None())
			{
				return;
			}

			var pastedAnnotations = new List<AnnotationViewModel>();

			foreach (var copiedAnnotation in copiedAnnotations)
			{
				// Skips the source document itself and any document that is not its current
				// revision.
				var layerReferences = (await GetAllFolderDocumentsPasteTargetLayerReferences(copiedAnnotation.Layer))
				                        .Safe()
				                        .Where(d => d.Document.Id != copiedAnnotation.DocumentId && d.Document.IsCurrentRevision)
				                        .ToArray();

				foreach (var layerReference in layerReferences)
				{
					var pastedAnnotation = await DuplicateAnnotationForPaste(copiedAnnotation, layerReference.Document, layerReference.LayerId);

					if (pastedAnnotation == null)
					{
						continue;
					}

					AddOrUpdate(pastedAnnotation.ToAnnotation(), true).FireAndForget();
					pastedAnnotations.Add(pastedAnnotation);
				}

				if (copiedAnnotations.Count() > 1)
				{
					EnableMultiSelect();
				}

				_annotationManager.SetContainersAnimationState(false, "Main");

				RefreshSelectedAnnotations();
			}

			NotifyAnnotationsPasted(pastedAnnotations);
		}

		public IObservable<AnnotationViewModel[]> ObserveAnnotationsPasted()
		{
			return _annotationsPastedSubject;
		}

		/// <summary>
		/// Empty batches are not published, so subscribers never receive an empty array.
		/// </summary>
		private void NotifyAnnotationsPasted(List<AnnotationViewModel> pastedAnnotations)
		{
			if (pastedAnnotations.Any())
			{
				_annotationsPastedSubject.OnNext(pastedAnnotations.ToArray());
			}
		}

		/// <summary>
		/// Returns null when the viewer has no document item open.
		/// </summary>
		private async Task<AnnotationViewModel?> DuplicateAnnotationForPaste(AnnotationViewModel annotation, Guid layerId)
		{
			var targetDocument = DocumentViewerViewModel?.DocumentItemViewModel?.Document;

			if (targetDocument == null)
			{
				return null;
			}

			return await DuplicateAnnotationForPaste(annotation, targetDocument, layerId);
		}

		private async Task<AnnotationViewModel?> DuplicateAnnotationForPaste(AnnotationViewModel annotation, Document document, Guid layerId)
		{
			// The copy is created with the current account's id. Account must already be set at
			// this point.
			var pastedAnnotation = new AnnotationViewModel(annotation, document, _accountService.Account!.Id)
			{
				LayerId             = layerId,
				DocumentId          = document.Id,
				ProjectId           = document.ProjectId,
				DocumentRotation    = document.Rotation,
				DocumentSize        = new Size(document.Width, document.Height),
			};

			if (pastedAnnotation.IsMeasure)
			{
				// Measures join the currently selected measure group, or the default measure group
				// when no group matches.
				var measureGroup = MeasureGroups.FirstOrDefault(ag => SelectedMeasureGroupId == ag.Id);
				pastedAnnotation.Group = measureGroup?.AnnotationGroup ?? GetDefaultMeasureGroup();
			}
			else if (pastedAnnotation.IsIssue)
			{
				// loading overlay until the new issue is successfully duplicated
				using (_loadingOverlay.Show(true, true, _languageBinder.GetText("progress_loading")))
				{
					// SafeOrDefault turns a failed copy into null and uses the given message. The
					// whole paste of this annotation is then abandoned.
					var newIssue = await _issueTrackingService.Value
					                                          .CreateIssueCopy(annotation, document)
					                                          .SafeOrDefault(null, $"Unable to duplicate annotation '{annotation.Id}. Failed to clone issue '{annotation.Issue?.Id}'.");

					if (newIssue == null)
					{
						return null;
					}

					// Issue copies go to the public default layer, whatever layerId was requested.
					pastedAnnotation.LayerId = GetPublicDefault().Id;
					pastedAnnotation.Issue = newIssue;
				}
			}
			
			// Rotation is carried over by difference. For example, a source on a page at 0 pasted
			// onto a page at 90 adds 90 to the annotation's rotation. No wrapping is applied, so 0
			// minus 270 adds -270.
			var rotationDeltaFromPreviousToNewRevision = document.Rotation - annotation.DocumentRotation;
			if (rotationDeltaFromPreviousToNewRevision != 0)
			{
				pastedAnnotation.Rotation += rotationDeltaFromPreviousToNewRevision;
			}
			
			return pastedAnnotation;
		}

		/// <summary>
		/// A private default source targets every page's private default layer, and a public
		/// default source targets the public ones. Any other layer targets the layers connected
		/// through ConnectedWithLayerId.
		/// </summary>
		private async Task<IEnumerable<Guid>> GetAllPagesPasteTargetLayerIds(LayerViewModel? sourceLayer)
		{
			if (sourceLayer == null)
			{
				return [];
			}

			if (sourceLayer.IsPrivateDefault)
			{
				return await GetAllPagesDefaultLayerIds();
			}
			else if (sourceLayer.IsPublicDefault)
			{
				return await GetAllPagesDefaultLayerIds(false);
			}
			else
			{
				return await GetAllPagesConnectedLayerIds(sourceLayer.ConnectedWithLayerId);
			}
		}

		private async Task<IEnumerable<DocumentLayerReference>> GetAllFolderDocumentsPasteTargetLayerReferences(LayerViewModel? sourceLayer)
		{
			if (sourceLayer == null)
			{
				return [];
			}

			if (sourceLayer.IsPrivateDefault)
			{
				return await GetAllFolderDocumentsDefaultLayerReferences();
			}
			else if (sourceLayer.IsPublicDefault)
			{
				return await GetAllFolderDocumentsDefaultLayerReferences(false);
			}
			else
			{
				// Connects the layer with a folder layer first when it has none. Guid.Empty is
				// passed if it is still unset afterwards.
				if (!sourceLayer.ConnectedWithFolderLayerId.HasValue)
				{
					await ConnectLayerWithFolder(sourceLayer);
				}

				return await GetAllFolderDocumentsConnectedLayerReferences(sourceLayer.ConnectedWithFolderLayerId ?? Guid.Empty);
			}
		}

		public async Task PasteAnnotationFromKeyboard(Guid documentId)
		{
			// Refuses the paste when any copied issue belongs to a different document than
			// documentId.
			if (CopiedAnnotations.None() || CopiedAnnotations.Any(a => a.IsIssue && a.Issue!.Document.Id != documentId))
			{
				return;
			}

			// FirstOrDefault may return null if every copied annotation is flagged as not
			// copyable; nothing is pasted in that case.
			var copiedAnnotation = CopiedAnnotations.FirstOrDefault(a => !a.CannotBeCopied);

			if (copiedAnnotation == null)
			{
				return;
			}

			var pasteWithDelta = false;
			var                 bBox               = copiedAnnotation.BoundingBox;
			Point               destinationPoint;

			if (documentId == copiedAnnotation.DocumentId)
			{
				var (pastedPointX, pastedPointY) = copiedAnnotation.TopLeftPoint;
				// Aims at the source's bounding-box centre. For example, a top-left of (100,40)
				// with a 60×20 box gives (130,50), and PasteAnnotation then adds _delta.
				destinationPoint = new Point(pastedPointX + bBox.Width / 2, pastedPointY + bBox.Height / 2);
				pasteWithDelta = true;
			}
			else
			{
				// From another document the copy is centred on the viewer instead, with no extra
				// offset.
				destinationPoint = _annotationManager.GetCenterOfDocumentViewer();
			}

			await PasteAnnotation(destinationPoint, pasteWithDelta, false);
		}

		/// <summary>
		/// Adds one stroke of nine points, a 3×3 grid taken row by row: corners, edge midpoints and
		/// the centre. For example, Left 0, Width 10, Right 10, Top 0, Height 4 gives (0,0), (5,0),
		/// (10,0) and then (0,2), (5,2), (10,2).
		/// </summary>
		public void PlaceAnnotation(AnnotationViewModel annotation, Rectangle rect)
		{
			double[] points =
			[
				rect.Left,
				rect.Left + rect.Width / 2,
				rect.Right
			];

			double[] lignes =
			[
				rect.Top,
				rect.Top + rect.Height / 2,
				rect.Bottom
			];

			annotation.AddStroke();

			for (var i = 0; i < 3; i++)
			{
				for (var j = 0; j < 3; j++)
				{
					annotation.AddPoint(new Point(points[j], lignes[i]));
				}
			}
		}

		/// <summary>
		/// Uses a box one tenth of the document size, centred in the viewer. For example, a
		/// 2000×1000 document with centre (500,400) gives a 200×100 box at (400,350).
		/// </summary>
		private void PlaceStampAnnotationToDefaultPosition(AnnotationViewModel annotation)
		{
			var center = _annotationManager.GetCenterOfDocumentViewer();
			var newSize = new Size(annotation.DocumentSize.Width * 0.1f, annotation.DocumentSize.Height * 0.1f);
			var position = new Point(center.X - newSize.Width / 2, center.Y - newSize.Height / 2);
			var rect = new Rectangle(position, newSize);
			PlaceAnnotation(annotation, rect);
		}

		public void SelectAnnotation(AnnotationViewModel annotation)
		{
			// Clears every other selection first so only this annotation ends up selected and
			// focused.
			UnselectAnnotations(MyAnnotations);
			annotation.SetState(AnnotationState.Selected, true);
			FocusedAnnotation = annotation;
		}

		public void SelectAllAnnotations()
		{
			// Only touchable annotations that allow multi-select and pass IsValid are selected.
			// Focus is cleared because no single annotation leads the set.
			var annotationsToSelect = TouchableAnnotations.Where(a => a.CanMultiSelect && a.IsValid()).ToArray();

			foreach (var annotation in annotationsToSelect)
			{
				annotation.SetState(AnnotationState.Selected);
			}

			FocusedAnnotation = null;
			RedrawAnnotations(annotationsToSelect);
			RefreshSelectedAnnotations();
		}

		public void UnselectAllAnnotations()
		{
			// Only annotations on visible layers that are in the Selected state are unselected.
			UnselectAnnotations(SelectedAnnotations.Where(a => a.Layer.IsVisible && a.State == AnnotationState.Selected));
		}

		/// <summary>
		/// Returns early when already in this mode. Otherwise it adds the MultiSelect tool
		/// annotation and redraws the selection.
		/// </summary>
		public void EnableMultiSelect()
		{
			if (Mode == EditionMode.MultipleSelection)
			{
				return;
			}

			Mode = EditionMode.MultipleSelection;
			_multiSelectModeEnabled.OnNext(true);
			AddAnnotation(AnnotationType.MultiSelect, AnnotationToolState.Selected, true);
			RedrawSelectedAnnotations();
		}

		/// <summary>
		/// Removes every multi-select tool annotation. It does nothing when the mode already equals
		/// targetMode.
		/// </summary>
		public void DisableMultiSelect(EditionMode targetMode = EditionMode.Edition)
		{
			if (Mode == targetMode)
			{
				return;
			}

			Mode = targetMode;
			_multiSelectModeEnabled.OnNext(false);
			var selectionAnnotations = MyAnnotations.Where(a => a.IsMultiSelectTool).ToArray();
			RemoveAnnotation(selectionAnnotations, false);
		}

		public void UpdatePhotoAnnotation(Guid id, Photo[] photos)
		{
			var annotation = TouchableAnnotations.FirstOrDefault(a => a.Id == id);

			// Unknown ids and annotations that are not photo annotations are ignored.
			if (annotation is not { AnnotationType: AnnotationType.Photos })
			{
				return;
			}

			annotation.Photos = photos;
			_annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId);
		}

		public void RedrawAnnotation(AnnotationViewModel annotation, bool updatePath = false)
		{
			RedrawAnnotations(new[] { annotation }, updatePath);
		}

		/// <summary>
		/// All annotations are drawn in the context of the first one, so the batch should share one
		/// context. Null or empty input returns without drawing.
		/// </summary>
		public void RedrawAnnotations(IEnumerable<AnnotationViewModel> annotations, bool updatePath = false)
		{
			var annotationsToRedraw = annotations.Safe().ToArray();

			if (annotationsToRedraw.None())
			{
				return;
			}

			var annotationIds = annotationsToRedraw.Select(a => a.Id).ToArray();
			var contextId = annotationsToRedraw.First().AnnotationManagerContextId;
			_annotationManager.Draw(annotationIds, contextId, updatePath);
		}

		public void RedrawSelectedAnnotations(bool updatePath = false)
		{
			RedrawAnnotations(SelectedAnnotations, updatePath);
		}

		public void RefreshSelectedAnnotations()
		{
			// Reads SelectedAnnotations once so the published list and count come from the same
			// array.
			var selectedAnnotations = SelectedAnnotations;
			_selectedAnnotationsSubject.OnNext(selectedAnnotations);
			_selectedAnnotationsCountSubject.OnNext(selectedAnnotations.Length);
		}

		public RatioModel? GetRatioModelIfMeasureAnnotationIsSelected()
		{
			// Returns the scale of the first selected measure annotation, or null when none is
			// selected.
			var measureAnnotation = SelectedAnnotations.Where(a => a.IsMeasure).FirstOrDefault();

			if (measureAnnotation != null)
			{
				return measureAnnotation.Measure.Scale;
			}

			return null;
		}

		/// <summary>
		/// Single-annotation wrapper that passes its flags through to FillAnnotations.
		/// </summary>
		public void FillAnnotation(AnnotationViewModel annotation, bool isFilled, bool unselectAfter = true)
		{
			FillAnnotations(new[] { annotation }, isFilled, unselectAfter);
		}
	}
}
