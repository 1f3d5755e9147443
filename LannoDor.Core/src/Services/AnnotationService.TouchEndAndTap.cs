/*
 * Ends touch and tap gestures on the annotation layer by changing the state of annotation view
 * models, and returns a TouchLayerResult that tells the view which annotations changed and whether
 * it should take the touch back. Both gesture handlers find their target through
 * FindAnnotationAtWorldCoord, where the focused annotation wins before any hit test, and both read
 * and reset the shared FocusedAnnotation. OnTouchEnd branches on the annotation's state: it
 * finishes a drawing, ends an edit, or releases a moved or rotated selection. The rest of the
 * class refreshes and saves measure groups, opens the measure accessory popover, queries layers
 * and exposes observable streams for the hidden layer count and for measure events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Geometry = LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    /// <summary>
    /// Called when a touch is lifted. The point is in world coordinates and is turned into the
    /// annotation's local rotated space for hit tests and anchors. The default touch targets are
    /// the touched annotation alone; in multiselect they become the whole selection.
    /// </summary>
    private TouchLayerResult OnTouchEnd(Point point, float scale)
    {
        var result = new TouchLayerResult();
        var annotation = FindAnnotationAtWorldCoord(point);

        // With nothing under the finger, focus is cleared and an empty result is returned, so
        // ModifiedAnnotations stays unset.
        if (annotation == null)
        {
            FocusedAnnotation = null;
            return result;
        }

        var localPoint = annotation.ToLocalRotation(point);
        var touchTargets = new[] { annotation };
        switch (annotation.State)
        {
            case AnnotationState.BeingDrawn:

                // A finished multiselect rectangle selects every other multiselectable, not yet
                // selected annotation whose bounding box intersects it. The rectangle itself is
                // then removed and a fresh one is added, so the tool is ready for the next drag.
                if (annotation.IsMultiSelectTool)
                {
                    var multiSelected = new List<AnnotationViewModel>();
                    foreach (var other in TouchableAnnotations.Where(a => a.CanMultiSelect && !a.IsSelected).Except(new[] { annotation }))
                    {
                        if (other.BoundingBox.Intersects(annotation.BoundingBox))
                        {
                            other.SetState(AnnotationState.Selected, false);
                            multiSelected.Add(other);
                        }
                    }

                    // Redraws are batched into one call and made only when something was selected.
                    if (multiSelected.Any())
                    {
                        RedrawAnnotations(multiSelected, false);
                    }

                    RemoveAnnotation(annotation, false);
                    AddAnnotation(AnnotationType.MultiSelectRectangle, AnnotationToolState.Selected);
                    result.ModifiedAnnotations = touchTargets;

                    return result;
                }

                if (annotation.IsCount)
                {
                    result.GiveBackTouchToView = true;
                }

                if (annotation.IsFreeMeasure)
                {
                    // The local points keeps the original array, so the two checks below are
                    // exclusive and both use the length from before the reset. A tap with one or
                    // no points and a drag with two or more points follow different paths.
                    var points = annotation.Strokes.First().Points;
                    if (points.Length <= 1)
                    {
                        // The annotation is removed from the manager, given its new type and added
                        // back, so the manager holds it under the polyline type. Its points are
                        // then emptied so the tap starts a fresh polyline.
                        _annotationManager.Remove(new[] { annotation }, annotation.LayerId);

                        // we "swap" the tool
                        if (annotation.AnnotationType == AnnotationType.FreeMeasure)
                        {
                            annotation.AnnotationType = AnnotationType.Polyline;
                        }
                        else
                        {
                            annotation.AnnotationType = AnnotationType.FreePolyline;
                        }

                        // the annotation is the one to which we add an anchor point
                        _annotationManager.Add(new[] { annotation }, annotation.LayerId, true);
                        annotation.Strokes[0].Points = Array.Empty<Point>();
                        annotation.SkipSaveOnTouchEnd = false;

                    }

                    if (points.Length >= 2)
                    {
                        // The stroke length is multiplied by InitialScale before it is compared
                        // with 130. For example, length 60 at InitialScale 2 gives 120, which
                        // switches to a polyline tool, while length 70 gives 140, which keeps the
                        // free measure and unselects the tools.
                        var length = annotation.Strokes.First().Length * annotation.InitialScale;
                        var shouldChangeTool = annotation.IsFreeMeasure && length < 130;

                        if (shouldChangeTool)
                        {
                            _annotationManager.Remove(new[] { annotation }, annotation.LayerId);

                            // we "swap" the tool
                            annotation.AnnotationType = annotation.IsArea ? AnnotationType.FreePolyline : AnnotationType.Polyline;

                            annotation.Strokes[0].Points = Array.Empty<Point>();
                            annotation.SkipSaveOnTouchEnd = false;

                            _annotationManager.Add(new[] { annotation }, annotation.LayerId, true);
                        }
                        else
                        {
                            UnselectAnnotationTools();
                        }
                    }


                }
                else if (annotation.HasAccessoryBehavior && AnnotationSelectedState == AnnotationToolState.Selected || annotation.HasResourceBehavior)
                {
                    annotation.SetState(AnnotationState.Selected);
                }
                else if (!annotation.HasPolylineBehavior)
                {
                    annotation.SetState(AnnotationState.Unselected);
                }

                // Anchor point addition for annotations with a perimeter
                if (annotation.HasPolylineBehavior)
                {
                    var strokePoints = annotation.Strokes[0].Points;

                    var canAddAnchor = annotation.IsAreaMeasure || annotation.AnnotationType == AnnotationType.GeoFence;
                    // This stays true unless the annotation is a measure that cannot take extra
                    // anchors and already has more than one point. A two-point line measure gives
                    // false; a one-point line measure, an area measure or a GeoFence gives true.
                    var shouldAddAnchorPoint = !(annotation.IsMeasure && !canAddAnchor) || !(strokePoints.Length > 1);

                    // When we are moving an anchor point through touch move, we don't want to add one through touchEnd even though a distinct point is added to the list by touchMove
                    if (annotation.GetSelectedPointInfo() != null)
                    {
                        shouldAddAnchorPoint = false;
                        annotation.MoveSelectedPoint(localPoint);
                    }

                    // Anchors are added only to modifiable annotations. For a calibration they are
                    // also not added on top of an existing handle.
                    shouldAddAnchorPoint = shouldAddAnchorPoint && annotation.CanBeModified && (annotation.AnnotationType != AnnotationType.Calibration || annotation.FindHandleAt(localPoint) == null);

                    if (shouldAddAnchorPoint)
                    {
                        annotation.AddPoint(localPoint);

                        if (annotation.IsMeasure && !canAddAnchor && strokePoints.Length > 1)
                        {
                            var selection = new TouchedPoint(annotation.Id,
                                                             0,
                                                             strokePoints.Length - 1, // the point at touch
                                                             1); // the previous one which is outdated
                            annotation.SetSelectedPoint(selection);
                            annotation.SetState(AnnotationState.BeingEdited);
                        }

                        FocusedAnnotation = annotation;
                    }

                    // Line measures with at least two points are finished here. Annotations are
                    // checked by type in this order: a calibration during calibration, then a
                    // polyline, then any other measure.
                    if (annotation.IsMeasure && !annotation.IsAreaMeasure && annotation.Strokes[0].Points.Length > 1)
                    {
                        // Measure line
                        if (annotation.AnnotationType == AnnotationType.Calibration && IsCalibrating)
                        {
                            annotation.MeasureGroup.UpdateMeasures();
                            // The measured perimeter is handed to calibration after the group has
                            // been refreshed. A missing Measure gives 0.
                            SetMeasuredCalibration((double)(annotation.Measure?.Perimeter.Value ?? 0));
                            annotation.SetState(AnnotationState.Selected);
                        }
                        else if (annotation.AnnotationType == AnnotationType.Polyline)
                        {
                            annotation.CanBeModified = true;
                        }
                        else
                        {
                            UnselectAnnotationTools();
                            annotation.SetState(AnnotationState.Selected);
                        }
                    }
                }

                // The state is read only now, because the steps above may already have moved the
                // annotation out of BeingDrawn.
                var isBeingDrawn = annotation.State == AnnotationState.BeingDrawn;
                var isMeasure = annotation.IsMeasure && !(annotation.AnnotationType == AnnotationType.Calibration); // we don't touch the calibration here, it's already in the select state

                // By precedence, this holds for an area measure or a GeoFence, in each case only
                // while it is still being drawn. Calibration is left out through isMeasure.
                var isContinuousAreaMeasureInProgress = (isMeasure && annotation.IsAreaMeasure ||
                                                         annotation.AnnotationType == AnnotationType.GeoFence) && isBeingDrawn;

                var isContinuousMeasureInProgress = (isMeasure && !annotation.IsAreaMeasure ||
                                                     annotation.AnnotationType == AnnotationType.DimensioningArc) && isBeingDrawn;

                // Free measures never show the undo bottom buttons. Other measures in progress,
                // and dimensioning arcs in progress, do show them.
                if ((isContinuousAreaMeasureInProgress || isContinuousMeasureInProgress) && !annotation.IsFreeMeasure)
                {
                    DocumentViewerViewModel.ShowUndoAnnotationBottomButtons(true, _focusedAnnotation);
                }

                // for pencils or annotations that don't have guided drawing
                if (AnnotationSelectedState == AnnotationToolState.Locked)
                {
                    // For Pencil annotation, we must dispose the last ongoing path path in order for the gesture recognizer to detect a new drag start
                    if (annotation.HasPencilBehavior)
                    {
                        PublishPencilStrokeDrawn();
                    }

                    AddAnnotation(AnnotationSelectedType, AnnotationSelectedState, false);
                }

                if (AnnotationSelectedState == AnnotationToolState.Selected && !annotation.HasPolylineBehavior)
                {
                    annotation.RectifyDefaultAnnotationBehavior();

                    if (annotation.HasAccessoryBehavior && !annotation.AccessoryShown)
                    {
                        ShowTextAccessory(annotation);
                    }

                    // Resource, Hyperlink and Sketch tools stay selected after one use. Every
                    // other non-polyline tool is unselected in the viewer.
                    var shouldUnselectTool = !(annotation.HasResourceBehavior || annotation.AnnotationType == AnnotationType.Hyperlink || annotation.AnnotationType == AnnotationType.Sketch);
                    if (shouldUnselectTool)
                    {
                        DocumentViewerViewModel.UnselectAnnotation.Execute(annotation.AnnotationType);
                    }

                    // fix weird small shape
                    if (annotation.AnnotationType == AnnotationType.Hyperlink)
                    {
                        // The hyperlink's size is the union of all stroke bounding boxes, divided
                        // by scale before it is compared with 10 on each side.
                        var bbox = Geometry.Rectangle.FromRectangles(annotation.Strokes.Select(x => x.BoundingBox).ToArray());
                        var size = bbox.Size;
                        var tooUs = size.Height / scale < 10 || size.Width / scale < 10;
                        if (tooUs)
                        {
                            DocumentViewerViewModel.DisableCreateHyperlinkMode(true);
                            // The replacement square is 24 divided by scale, doubled on WPF. At
                            // scale 2 that gives 12, or 24 on WPF; the hyperlink then switches to
                            // icon mode and hyperlink creation mode is disabled.
                            var defaultSize = 24 / scale * (Mvx.IoCProvider.Resolve<IDeviceInfo>().IsWPF() ? 2 : 1);
                            annotation.ResizeFromBottomRight(new Geometry.Size(defaultSize, defaultSize));
                            annotation.HyperlinkInfo.IconMode = true;
                        }
                    }
                }

                // A free measure still being drawn is unselected last, after all of the state
                // changes above.
                if (isMeasure && isBeingDrawn && annotation.IsFreeMeasure)
                {
                    UnselectAnnotation(annotation);
                }

                break;
            case AnnotationState.BeingEdited:
                // In multiselect, container animation stops if any selected annotation was moving.
                // Then every selected annotation returns to Selected with its move, resize and
                // rotate flags cleared, and all are redrawn in a single call.
                if (Multiselect)
                {
                    var selectedAnnotations = SelectedAnnotations;
                    if (selectedAnnotations.Any(a => a.IsMoving))
                    {
                        _annotationManager.SetContainersAnimationState(false, "Main");
                    }

                    foreach (var selectedAnnotation in selectedAnnotations)
                    {
                        selectedAnnotation.SetState(AnnotationState.Selected, false);
                        selectedAnnotation.IsMoving = false;
                        selectedAnnotation.IsResizing = false;
                        selectedAnnotation.IsRotating = false;
                    }

                    RedrawAnnotations(selectedAnnotations);
                    _contextMenuService.Show(null);

                    // Return click target list with all selected annotations (WPF supports multiselect)
                    touchTargets = selectedAnnotations;
                }
                else
                {
                    if (annotation.IsMoving)
                    {
                        _annotationManager.SetContainersAnimationState(false, "Main");
                    }
                    // A polyline with fewer than two points goes back to BeingDrawn, so the user
                    // keeps placing points, instead of becoming a selected shape.
                    var emptyPolyline = annotation.Strokes.First().Points.Length < 2 && annotation.HasPolylineBehavior;
                    annotation.SetState(emptyPolyline ? AnnotationState.BeingDrawn : AnnotationState.Selected);
                    annotation.SetSelectedPoint(null); // WPF needs this
                    annotation.IsMoving = false;
                    annotation.IsResizing = false;
                    annotation.IsRotating = false;
                    RedrawAnnotation(annotation, false);
                    // Update the text of the associated count if it exists
                    if (annotation.IsCount && !annotation.IsMoving) 
                        // We can not take the race, so we just fire and forget
                    annotation.UpdateCountGroupWithNewSize().FireAndForget();
                }
                // Focus is cleared after any edit, so the next hit test starts from the geometry
                // again.
                FocusedAnnotation = null;
                break;
            case AnnotationState.Selected:                
                // If a measure is already selected (but not be drawn), touching it again shouldn't delete it and create a new anchor point, instead shouldn't touch it
                if (annotation.IsMoving || annotation.IsRotating)
                {
                    _annotationManager.SetContainersAnimationState(false, "Main");
                    touchTargets = Multiselect ? SelectedAnnotations : touchTargets;
                }
                else
                {
                    FocusedAnnotation = null;
                    result.GiveBackTouchToView = true;
                }
                // The rotate flag is cleared in both branches.
                annotation.IsRotating = false;
                break;
            // Other states return without ModifiedAnnotations, so the view treats the touch as
            // having changed nothing.
            default:
                return result;
        }

        result.ModifiedAnnotations = touchTargets;

        return result;
    }

    /// <summary>
    /// Handles a tap. The single target is resolved for selection, but TouchedAnnotations lists
    /// every touchable annotation under the point.
    /// </summary>
    private TouchLayerResult OnTap(Point point, float scale)
    {
        var result = new TouchLayerResult();
        var annotation = FindAnnotationAtWorldCoord(point);
        if (annotation is null)
        {
            FocusedAnnotation = null;
        }

        // Outside multiselect, every touchable annotation that is not Unselected is unselected
        // first, including the tapped one. The state switch below runs after this step.
        if (!Multiselect)
        {
            UnselectAnnotations(TouchableAnnotations.Where(a => a.State != AnnotationState.Unselected));
        }

        if (annotation != null)
        {
            var localSpacePoint = annotation.ToLocalRotation(point);

            // A tap inside the widget box of a text annotation with a note opens its notes. If
            // there is no widget box, an empty rectangle is passed.
            if (annotation.TouchBoundsAt(localSpacePoint, annotation.WidgetBoundingBox ?? Geometry.Rectangle.Empty()))
            {
                if (annotation.IsTextWithNote)
                {
                    annotation.ShowTextNotes();
                }
            }

            // Update pixel count box
            if (annotation.IsAreaMeasure)
            {
                // we force update pixel count box
                _annotationManager.CountPixelsForArea(CancellationToken.None, annotation.Id, annotation.AnnotationManagerContextId);
                _annotationManager.DrawAnnotationSubElements(annotation.Id,"measureBadges", annotation.IsVisible);
            }

            switch (annotation.State)
            {
                // select the annotation if pressing inside the area
                case AnnotationState.Unselected:
                // Only Unselected or Selected annotations are reported as modified, with focus
                // cleared. Taps in drawing or editing states change nothing here.
                case AnnotationState.Selected:
                    result.ModifiedAnnotations = new[] { annotation };
                    FocusedAnnotation = null;
                    break;

                default:
                    break;
            }
        }

        result.TouchedAnnotations = FindAnnotationsAtWorldCoord(point);
        return result;
    }

    /// <summary>
    /// Picks the annotation for a world point by priority. The first match wins: the focused
    /// annotation, whatever the point; then a hit on a widget box; then a hit on a rotation box of
    /// a rotatable annotation; then the move handle of a selected annotation; then any handle of a
    /// selected annotation that is not a Selection; and last any annotation whose bounds contain
    /// the point. Each annotation's local point is computed once, up front, in a dictionary keyed
    /// by annotation.
    /// </summary>
    public AnnotationViewModel? FindAnnotationAtWorldCoord(Point point)
    {
        var localSpacePoints = TouchableAnnotations.ToDictionary(a => a, a => a.ToLocalRotation(point));
        return
               FocusedAnnotation ??
               TouchableAnnotations.FirstOrDefault(a => a.WidgetBoundingBox != null
                                                        && a.WidgetBoundingBox != Geometry.Rectangle.Empty()
                                                        && a.TouchBoundsAt(localSpacePoints[a], a.WidgetBoundingBox)) ??
               TouchableAnnotations.FirstOrDefault(a => a.CanRotate
                                                        && a.RotationBoundingBox != null
                                                        && a.RotationBoundingBox != Geometry.Rectangle.Empty()
                                                        && a.TouchBoundsAt(localSpacePoints[a], a.RotationBoundingBox)) ??
               TouchableAnnotations.FirstOrDefault(a => a.IsSelected && a.TouchesMoveHandle(localSpacePoints[a])) ??
               TouchableAnnotations.FirstOrDefault(a => a.AnnotationType != AnnotationType.Selection && a.IsSelected && a.FindHandleAt(localSpacePoints[a]) != null) ??
               TouchableAnnotations.FirstOrDefault(a => a.TouchBoundsAt(localSpacePoints[a], null));
    }

    /// <summary>
    /// Works the same way for shared annotations with two tiers, handles first and then bounds.
    /// Local points are looked up from the map built over TouchableAnnotations.
    /// </summary>
    public AnnotationViewModel? FindSharedAnnotationAtWorldCoord(Point point)
    {
        var localSpacePoints = TouchableAnnotations.ToDictionary(a => a, a => a.ToLocalRotation(point));
        return SharedAnnotations.FirstOrDefault(a => a.AnnotationType != AnnotationType.Selection && a.FindHandleAt(localSpacePoints[a]) != null) ??
               SharedAnnotations.FirstOrDefault(a => a.TouchBoundsAt(localSpacePoints[a], null));
    }

    /// <summary>
    /// Measure groups are refreshed first, so that the entities built from both own and shared
    /// measures carry current values. All of them are then written in one AddOrUpdate call.
    /// </summary>
    public async Task SaveAllMeasures()
    {
        UpdateMeasureGroups();

        var measures = MyAnnotations.Concat(SharedAnnotations)
                                    .Where(a => a.IsMeasure)
                                    .Select(a => a.ToAnnotation())
                                    .ToArray();

        await AddOrUpdate(measures);
    }

    /// <summary>
    /// Refreshes measures at one of three scopes, picked in this order: a single annotation's group
    /// when annotationId is given, one group when groupId is given, otherwise every group. Nothing
    /// happens without a DocumentViewerViewModel or when the id does not belong to a measure.
    /// </summary>
    public void UpdateMeasureGroups(Guid? annotationId = null, Guid? groupId = null, bool forceUnitRefresh = false, bool forceLetterRefresh = false)
    {
        if (DocumentViewerViewModel == null)
        {
            return;
        }

        if (annotationId != null)
        {
            var annotation = FindAnnotation(annotationId.Value);
            if (annotation == null || !annotation.IsMeasure)
            {
                return;
            }

            FindAnnotation(annotationId.Value).MeasureGroup?.UpdateMeasures(annotationId, forceUnitRefresh, forceLetterRefresh);
        }
        else if (groupId != null)
        {
            FindMeasureGroup(groupId)?.UpdateMeasures(forceUnitRefresh: forceUnitRefresh, forceLetterRefresh: forceLetterRefresh);
        }
        else
        {
            // Iterates over a snapshot array, so the loop does not enumerate the live group
            // collection while the groups update.
            foreach (var group in MeasureGroups.Safe().ToArray())
            {
                group.UpdateMeasures(forceUnitRefresh: forceUnitRefresh, forceLetterRefresh: forceLetterRefresh);
            }
        }
    }


    /// <summary>
    /// The result is lazy: the hit test is repeated on each enumeration, against the annotations
    /// present at that time.
    /// </summary>
    public IEnumerable<AnnotationViewModel> FindAnnotationsAtWorldCoord(Point point)
    {
        return TouchableAnnotations.Where(a => a.TouchBoundsAt(a.ToLocalRotation(point)));
    }

    /// <summary>
    /// Returns the handle under the point on the annotation that FindAnnotationAtWorldCoord picks.
    /// It returns null when no annotation is hit or no handle is there.
    /// </summary>
    public TouchedPoint? FindPointAtWorldCoord(Point point, float scale)
    {
        var annotation = FindAnnotationAtWorldCoord(point);
        return annotation?.FindHandleAt(annotation.ToLocalRotation(point));
    }

    #region Measure Accessory

    public void ShowMeasureOverrideAccessory(AnnotationViewModel measure, object? targetView = null)
    {
        // The document viewer is preferred and the simple layers view model is the fallback.
        // Casting to BaseViewModel lets either host the popover.
        var viewModel = (BaseViewModel?)DocumentViewerViewModel ?? CurrentSimpleLayersViewModel;
        // With no target view given, the popover is anchored to the rectangle the annotation
        // manager reports for this measure.
        targetView = targetView ?? _annotationManager.GetAccessoryPositionRect(measure);
        var measureId = measure.Id.ToString();

        // The measure id is the popover's context, so each measure gets a single accessory
        // popover.
        viewModel!.ShowPopoverViewModel<MeasureAccessoryViewModel>(targetView, null, measureId);
    }

    #endregion

    #region Layers

    public LannoDor.Core.Extensions.ObservableList<LayerViewModel> AllLayers { get; private set; }
    public LannoDor.Core.Extensions.ObservableList<LayerViewModel> MyLayers { get; private set; }
    public LannoDor.Core.Extensions.ObservableList<LayerViewModel> MyManageableLayersAndShared { get; private set; } // Used only in "Manage Layers Popover" and "Layer Picker"
    public LannoDor.Core.Extensions.ObservableList<LayerViewModel> SharedLayers { get; private set; }
    public LannoDor.Core.Extensions.ObservableList<LayerViewModel> PublicDefaultLayers { get; private set; }

    /// <summary>
    /// Subscribers receive counts only when UpdateNbHiddenLayers pushes them.
    /// </summary>
    public IObservable<int> GetAndObserveNbHiddenLayers()
    {
        return _nbHiddenLayersSubject;
    }

    public void UpdateNbHiddenLayers()
    {
        // Counts only the invisible layers in MyManageableLayersAndShared, not in AllLayers.
        _nbHiddenLayersSubject.OnNext(MyManageableLayersAndShared.Where(l => !l.IsVisible).Count());
    }

    /// <summary>
    /// Opens the current account's user database and lists the layers whose
    /// ConnectedWithFolderLayerId equals the given folder layer id. An empty list comes back when
    /// none match.
    /// </summary>
    public async Task<List<Layer>> GetAllFolderLayerConnectedLayers(Guid folderLayerId)
    {
        var db = await _db.GetUserDatabase(_accountService.Account);
        var layerRepo = await db.GetRepository<Layer>();

        return await layerRepo.List(l => l.ConnectedWithFolderLayerId == folderLayerId);
    }

    #endregion
    #region Measures

    public Guid? SelectedMeasureGroupId { get; private set; }

    /// <summary>
    /// Calibration is excluded here, so it never appears among the selected measure annotations
    /// built on this list either.
    /// </summary>
    public IEnumerable<AnnotationViewModel> TouchableMeasures => TouchableAnnotations.Where(a => a.IsMeasure && a.AnnotationType != AnnotationType.Calibration);
    /// <summary>
    /// Own measures without a Measure object are left out.
    /// </summary>
    public IEnumerable<AnnotationViewModel> MyMeasures => MyAnnotations.Where(a => a.IsMeasure && a.Measure != null);
    public IEnumerable<AnnotationViewModel> SelectedMeasureAnnotations => TouchableMeasures.Where(x => x.IsSelected);

    #endregion

    #region Reactive
    public MeasureGroupMode CurrentMeasureGroupMode
    {
        get { return _currentMeasureGroupMode; }
        // Subscribers are notified only when the mode actually changes; setting the same value
        // again emits nothing.
        set
        {
            if (_currentMeasureGroupMode != value)
            {
                _currentMeasureGroupMode = value;
                _measureGroupModeSubject.OnNext(_currentMeasureGroupMode);
            }
        }
    }


    /// <summary>
    /// Returns the subject itself, so subscribers see only mode changes made after they subscribe.
    /// </summary>
    public IObservable<MeasureGroupMode> GetAndObserveMeasureGroupMode()
        => _measureGroupModeSubject;
    
    public IObservable<AnnotationViewModel> ObserveMeasureAnnotationGroupChanged()
        => _measureAnnotationGroupChangedSubject;

    public IObservable<AnnotationViewModel> ObserveMeasureAnnotationAdded()
        => _measureAnnotationAddedSubject;

    public IObservable<Guid> ObserveMeasureAnnotationDeleted()
        => _measureAnnotationDeletedSubject;
    #endregion
}
