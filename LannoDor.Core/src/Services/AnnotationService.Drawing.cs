using System.Reactive.Subjects;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Style;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Logging;
using LannoDor.Settings;
using SkiaSharp;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        public AnnotationViewModel AddAnnotation(AnnotationType type, AnnotationToolState state, bool firstAnnotationForLock = true,
            Action<AnnotationViewModel> initializeHandler = null)
        {
            // A second calibration can only be started while no calibration measure exists;
            // unselecting is still allowed.
            if (CalibrationMeasure != null && type == AnnotationType.Calibration && state != AnnotationToolState.Unselected)
            {
                //Only one calibration at a time.
                return null;
            }

            if (state == AnnotationToolState.Unselected)
            {
                if (_lockList.Any() && (type == AnnotationType.Pencil || type == AnnotationType.PencilEraser))
                {
                    // When previous annotation was a pencil
                    //Before pencil unselection - the last annotation should me merged if it's a pencil-group annotation
                    var locklistSample = _lockList.Select(FindAnnotation).FirstOrDefault(a => a != null);
                    if (locklistSample is { HasPencilBehavior: true })
                    {
                        // Empty locked annotations are removed before the merge, so they take no
                        // part in it.
                        RemoveEmptyLockedAnnotations();

                        var isEraserAnnotation = locklistSample.AnnotationType == AnnotationType.LineEraser || locklistSample.AnnotationType == AnnotationType.Eraser;
                        // Eraser annotations skip merging and the save below, and the lock list is
                        // kept as it is.
                        if (!isEraserAnnotation)      //merge is done for each generated cover
                        {
                            MergePencilAnnotationsIfNeeded(locklistSample.AnnotationType);



                            // Only annotations locked in this pencil session are saved; all of
                            // them share one layer, so the first one's LayerId serves for the
                            // removal call.
                            var sameType = TouchableAnnotations.Where(a => a.AnnotationType == locklistSample.AnnotationType && _lockList.Any(lockedA => lockedA == a.Id)); //The same LayerID is for all the stroke annotations
                            if (sameType.Any())
                            {
                                // Annotations emptied by the merge are removed from the manager
                                // and saved as deletions; the rest are saved as updates.
                                var emptied = sameType.Where(a => a.Strokes.Length == 0).ToArray(); //Those should be removed 
                                var emptiedModels = emptied.Select(a => a.ToAnnotation()).ToArray();
                                _annotationManager.Remove(emptied, sameType.First().LayerId);

                                var updated = sameType.Except(emptied).ToArray(); //Those should be updated normally 
                                var updatedModels = updated.Select(a => a.ToAnnotation()).ToArray();
                                // SavePencilAnnotations runs in the background; its finally block
                                // makes sure the updates are saved even if removing the emptied
                                // ones throws.
                                SavePencilAnnotations(emptiedModels, updatedModels).FireAndForget();

                                // Ordinary save on touch end is turned back on, since the session
                                // is over and its annotations have been saved explicitly.
                                updated.Do(a => a.SkipSaveOnTouchEnd = false);
                            }

                            // The lock list is cleared only after the merge and save have used it.
                            _lockList = new List<Guid>();
                        }
                    }
                }
                else if (_lockList.Any() && (type == AnnotationType.MeasureArea || type == AnnotationType.Measure))
                {
                    // When previous annotation was a measure
                    RemoveEmptyMeasureAnnotations();
                }
            }

            AnnotationSelectedState = state;
            AnnotationSelectedType = state != AnnotationToolState.Unselected ? type : AnnotationType.None;

            if (state == AnnotationToolState.Selected || state == AnnotationToolState.Locked)
            {
                //Create new annotation
                if (state == AnnotationToolState.Locked && firstAnnotationForLock)
                {
                    // A fresh locked session starts with an empty lock list; later annotations of
                    // the same lock pass false and append to it.
                    _lockList = new List<Guid>();
                }

                var document = DocumentViewerViewModel.DocumentItemViewModel.Document;
                var color = SelectedColor;
                var layer = SelectedLayer;

                // Calibration and scale are never placed on the public default layer.
                if (layer.IsPublicDefault && (type == AnnotationType.Calibration || type == AnnotationType.Scale))
                {
                    layer = GetPrivateDefault();
                }

                if (type == AnnotationType.JobStampExternal || type == AnnotationType.JobStampInternal)
                {
                    layer = GetPublicDefault();
                }

                // Type 1001 gets the hyperlink theme color and is marked temporary below.
                if ((int)type == 1001)
                {
                    color = Theme.Colors.Hyperlink.ToColor();
                }

                var annotation = new AnnotationViewModel(type, layer.Id, _accountService.Account.Id, document, color);
                annotation.IsOnLatestRevision = document.IsCurrentRevision;

                ApplySelectedLineStyle(annotation);

                initializeHandler?.Invoke(annotation);

                if (type == AnnotationType.Stamp)
                {
                    PlaceStampAnnotationToDefaultPosition(annotation);
                }

                if (annotation.IsCount && SelectedCountViewModel is not null)
                {
                    var group = SelectedCountViewModel.AnnotationGroup;
                    annotation.Group = group;
                    annotation.CountInfo = SelectedCountViewModel.CountInfo;
                    // A count goes to the non-public layer that holds its group, or to a layer
                    // connected to that group's layer, and otherwise to the private default.
                    layer = AllLayers.FirstOrDefault(l => !l.IsPublicDefault &&
                                                          (l.Id == group.LayerId || l.Layer.ConnectedWithLayerId == group.LayerId));

                    // The cotracing layer already has this group -> use it
                    // The original layer has this group -> use it
                    // It's a private default layer -> use it
                    // Just add to the new private default layer
                    if (layer == null)
                    {
                        layer = GetPrivateDefault();
                    }

                    annotation.LayerId = layer.Id;
                }

                if (annotation.IsIssue || annotation.IsWorkflowPin || annotation.IsMultiSelectTool || (int)annotation.AnnotationType == 1001)
                {
                    annotation.IsTemporary = true;
                }

                if (annotation.IsMeasure)
                {
                    annotation.Measure.CalibrationUnitType = document.CalibrationUnitType;
                    annotation.Measure.CalibrationRatio = document.CalibrationRatio.GetValueOrDefault();

                    // Calibration never joins a measure group; it always gets the default measure
                    // group below.
                    var group = annotation.AnnotationType == AnnotationType.Calibration
                        ? null
                        : MeasureGroups.FirstOrDefault(it => it.Id == SelectedMeasureGroupId)?.AnnotationGroup;

                    if (group == null)
                    {
                        // The default group is private when the project turns off the public
                        // default layer or the account does not make new markups public.
                        group = GetDefaultMeasureGroup(_projectDisablePublicDefaultLayer || !_accountService.Account.NewMarkupsArePublic);
                        SetSelectedMeasureGroup(group.Id, false);
                    }

                    annotation.Group = group;

                    layer = AllLayers.FirstOrDefault(l => l.Id == group.LayerId || l.Layer.ConnectedWithLayerId == group.LayerId);
                    if (layer == null)
                    {
                        layer = GetPrivateDefault();
                    }

                    annotation.LayerId = layer.Id;

                    // Subscribers to measure additions are told before the annotation is put on
                    // its layer.
                    _measureAnnotationAddedSubject.OnNext(annotation);
                }

                // Every created annotation joins the lock list, which later decides what gets
                // merged, saved and undone.
                _lockList.Add(annotation.Id);
                layer.Annotations.Add(annotation);

                // The object eraser never takes focus.
                if (type != AnnotationType.ObjectEraser)
                {
                    FocusedAnnotation = annotation;
                }

                _annotationAddedSubject.OnNext(annotation);
                return annotation;
            }

            return null;
        }

        public AnnotationViewModel FocusedAnnotation
        {
            get => _focusedAnnotation;
            set
            {
                // The undo buttons for the old annotation are hidden only when focus is cleared,
                // not when focus moves to another annotation.
                if (_focusedAnnotation != null && value == null)
                {
                    DocumentViewerViewModel?.ShowUndoAnnotationBottomButtons(false, _focusedAnnotation);
                }
                _focusedAnnotation = value;
            }
        }

        public void UnselectFocusedAnnotation()
        {
            if (FocusedAnnotation != null)
            {
                FocusedAnnotation.CanBeModified = false;
                UnselectAnnotations(new[] { FocusedAnnotation });
            }
        }

        public IObservable<AnnotationViewModel[]> ObservePencilStrokeDrawn() => _pencilStrokeDrawnSubject;

        private bool IsDrawingWithPencil =>
            AnnotationSelectedState == AnnotationToolState.Locked &&
            (AnnotationSelectedType == AnnotationType.Pencil || AnnotationSelectedType == AnnotationType.PencilEraser);

        /// <summary>
        /// Checks whether the stroke still refers to annotations of the current in-progress pen/eraser session. Once the
        /// session has advanced (e.g. touch-up created a new stroke), the older locked GUIDs are no longer present in
        /// _lockList, so undo/redo of that stroke is a no-op.
        /// </summary>
        private bool IsInCurrentPencilSession(AnnotationViewModel[] stroke) =>
            IsDrawingWithPencil && stroke.Any() && stroke.All(a => _lockList.Contains(a.Id));

        /// <summary>
        /// Removes the canvas annotations of <paramref name="stroke"/> from their layer without modifying the undo stack.
        /// The annotations are expected to exist (intermediate state of the undo stack).
        /// Returns <c>false</c> if the stroke is no longer part of the current pencil session (e.g. the session has
        /// advanced on top of it), in which case undo/redo is skipped.
        /// </summary>
        public bool TryRemovePencilStroke(AnnotationViewModel[] stroke)
        {
            // Nothing is removed and false is returned when every annotation of the stroke is
            // already gone from the layers.
            if (!IsInCurrentPencilSession(stroke) || stroke.All(a => FindAnnotation(a.Id) == null))
            {
                return false;
            }

            RemoveAnnotation(stroke);
            return true;
        }

        /// <summary>
        /// Adds or replaces the canvas annotations of <paramref name="stroke"/> in their layer without modifying the undo
        /// stack. The annotations are expected to be stored in the undo stack.
        /// Returns <c>false</c> if the stroke is no longer part of the current pencil session (e.g. the session has
        /// advanced on top of it), in which case undo/redo is skipped.
        /// </summary>
        public bool TryRestorePencilStroke(AnnotationViewModel[] stroke)
        {
            if (!IsInCurrentPencilSession(stroke))
            {
                return false;
            }

            var restored = false;
            // Only annotations missing from the layers are added back, and any whose layer no
            // longer exists are skipped; true means at least one was restored.
            foreach (var annotation in stroke.Where(a => FindAnnotation(a.Id) == null))
            {
                var layer = AllLayers.FirstOrDefault(l => l.Id == annotation.LayerId);
                if (layer == null)
                {
                    continue;
                }
                layer.Annotations.Add(annotation);
                restored = true;
            }

            return restored;
        }

        /// <summary>
        /// Publishes the drawn pencil stroke asynchronously referring to the captured stroke before touch-up started. The
        /// referred annotations may be updated later; call only after having saved all annotations.
        /// </summary>
        private void PublishPencilStrokeDrawn()
        {
            if (!IsDrawingWithPencil)
            {
                return;
            }

            // Missing annotations are filtered out, since a locked ID may no longer be found on
            // any layer.
            var lastStrokes = FindLastPencilStroke(_lockList.Select(FindAnnotation).Where(a => a != null));
            if (lastStrokes.Any())
            {
                _pencilStrokeDrawnSubject.OnNext(lastStrokes);
            }
        }

        /// <summary>
        /// Finds the annotations of the last completed pencil/eraser stroke, that is the stroke formed between the latest
        /// touch-down and touch-up.
        ///
        /// A pencil/eraser stroke may consist of more than one annotation: it always contains a parent annotation (the one
        /// whose <see cref="AnnotationViewModel.SkipSaveOnTouchEnd"/> is still in its base state right after touch-up) and
        /// possibly child annotations linked to the parent through <see cref="AnnotationViewModel.PencilAttachedToId"/>
        /// (for example while drawing far from the canvas edges). The child annotations are saved BEFORE their parent
        /// annotation during finishing (touch-up), since the parent identifies then as the one that should receive undo,
        /// so when looking for the stroke the parent must be preferred over any previously completed child.
        /// </summary>
        internal static AnnotationViewModel[] FindLastPencilStroke(IEnumerable<AnnotationViewModel> lockedAnnotations)
        {
            // Only locked annotations that are finished, still flagged SkipSaveOnTouchEnd and hold
            // at least one stroke count; annotations still Initialized or BeingDrawn belong to a
            // touch that has not ended yet.
            var lockedAnnotationsArray = lockedAnnotations
                .Where(a => a.SkipSaveOnTouchEnd && a.Strokes.Length > 0 && a.State != AnnotationState.Initialized && a.State != AnnotationState.BeingDrawn)
                .ToArray();

            var lastAnnotation = lockedAnnotationsArray.LastOrDefault();
            if (lastAnnotation == null)
            {
                return Array.Empty<AnnotationViewModel>();
            }

            // The latest finished annotation points at the parent annotation of the stroke (if it was split into covers), otherwise the stroke is a single annotation.
            var strokeId = lastAnnotation.PencilAttachedToId ?? lastAnnotation.Id;

            return lockedAnnotationsArray.Where(a => a.Id == strokeId || a.PencilAttachedToId == strokeId).ToArray();
        }

        private async Task SavePencilAnnotations(Annotation[] emptied, Annotation[] drawn)
        {
            try
            {
                await Remove(emptied);
            }
            finally
            {
                await AddOrUpdate(drawn, false);
            }
        }

        /// <summary>
        /// Merges newly added Pencil Freehand Annotation with an existing annotation if colors are the same
        /// </summary>
        private void MergePencilAnnotationsIfNeeded(AnnotationType type)
        {
            // The stroke count check keeps out locked annotations that have nothing drawn yet.
            var sameType = MyAnnotations.Where(a => a.AnnotationType == type && _lockList.Any(lockedA => lockedA == a.Id && a.Strokes.Length > 0)).ToArray(); //a.Strokes.Length is required cos the locked annotation not yet have initial GUID and it's own LayerID

            if (!sameType.Any())
            {
                return;
            }

            for (var i = 0; i < sameType.Count(); i++)
            {
                var annotation = sameType.ElementAt(i);
                var sourceLines = annotation.GetLines();

                //last vvv
                AnnotationViewModel existingStrokes = null;

                // A cover merges first with its parent, otherwise with another cover of the same
                // parent; only an annotation without a parent falls back to path hit detection.
                if (annotation.PencilAttachedToId != null)
                {
                    existingStrokes = sameType.FirstOrDefault(a => a.Id == annotation.PencilAttachedToId);
                    existingStrokes ??= sameType.FirstOrDefault(a => a.Id != annotation.Id && a.PencilAttachedToId == annotation.PencilAttachedToId);
                }
                else
                {
                    //first vvv
                    existingStrokes = sameType.Where(a => a.Id != annotation.Id).FirstOrDefault(a =>
                    {
                        //new annotation lines...
                        foreach (Line line in a.GetLines())
                        {
                            //...hit detection for all existing lines
                            foreach (Line sourceLine in sourceLines)
                            {
                                // A failed intersection test on one pair of paths is logged and
                                // skipped, so the merge goes on with the remaining lines.
                                try
                                {
                                    if (sourceLine.LinesIntersecting(line))
                                    {
                                        return true;
                                    }
                                }
                                catch (Exception e)
                                {
                                    _logger.Warn(e, "Pencil hit detection problem - MergePencilAnnotationsIfNeeded (owner = {0}; type = {1}; state = {2}; AttachedToId = {3}; CountInfo = {4}; document = {5})",
                                        a.Layer?.Name, a.AnnotationType, a.State, a.PencilAttachedToId, a.CountInfo, a.DocumentId);
                                }
                            }
                        }

                        return false;
                    });
                }

                if (existingStrokes != null && annotation.Color == existingStrokes.Color)
                {
                    // Points are copied into new Stroke objects, so the merged annotation shares
                    // no point instances with the annotation being emptied.
                    annotation.Strokes = annotation.Strokes.Concat(existingStrokes.Strokes.Select(s => new Stroke(s.Points.Select(p => new Client.Entities.Annotations.Point(p)).ToArray()))).ToArray();
                    // A parent link that is already set is kept; otherwise the merged annotation
                    // takes over the link of the absorbed one.
                    annotation.PencilAttachedToId = annotation.PencilAttachedToId ?? existingStrokes.PencilAttachedToId;
                    // The absorbed annotation is left with zero strokes rather than removed here;
                    // the caller removes empty annotations and saves them as deletions.
                    existingStrokes.Strokes = Array.Empty<Stroke>();
                    existingStrokes = null;

                    // Merging empties one annotation, so the search restarts from a fresh query;
                    // it ends once no pair of the same color intersects or shares a parent.
                    MergePencilAnnotationsIfNeeded(type);
                    return;
                }
            }

            // Every locked annotation is redrawn with recreate set, because merging changes which
            // annotation holds the strokes and so their z-order.
            foreach (var annotation in MyAnnotations.Where(x => _lockList.Any(id => id == x.Id)))
            {
                _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId, updatePath: true); // redraw all pixels with new z-index
            }
        }

        public Guid? FindAnnotationId(IssueModel model)
        {
            var a = AllLayers.SelectMany(l => l.Annotations.ToArray()).FirstOrDefault(a => a.Issue?.Id == model.Id);
            return a?.Id;
        }

        public bool IsDocumentLoaded => DocumentViewerViewModel != null;

        public AnnotationViewModel FindAnnotation(Guid annotationId)
        {
            return AllLayers.ToList().SelectMany(x => x.Annotations).FirstOrDefault(a => a.Id == annotationId);
        }

        /// <summary>
        /// Raised by <see cref="DeleteAnnotations"/> for canvas annotations that an end-user focused and removed.
        /// <c>DocumentViewerInternalViewModel</c> bridges this with the end-user policy check
        /// (<see cref="ViewerRestrictionPolicy"/>); other subscribers should filter the emitted annotations.
        /// </summary>
        public IObservable<Annotation[]> ObserveAnnotationsDeletedByUser() => _annotationsDeletedByUserSubject;

        public void DeleteAnnotations(IEnumerable<AnnotationViewModel> annotations)
        {
            // Annotations marked CannotBeDeleted are quietly dropped; an empty or null input does
            // nothing.
            var list = annotations.Safe().Where(a => a.CannotBeDeleted == false).ToArray();
            if (list.None())
            {
                return;
            }

            // The user deletion event fires only when no simple layers view is open; deletions
            // made from there are not reported.
            if (CurrentSimpleLayersViewModel == null)
            {
                // Report the annotations the user focused and removed. The final decision about their permission is
                // evaluated by a subscriber of this event (e.g. the viewer view model).
                _annotationsDeletedByUserSubject.OnNext(list.Select(a => a.ToAnnotation()).ToArray());
            }

            RemoveAnnotation(list);
        }

    }
}
