using Diacritics.Extensions;
using MvvmCross;
using Mvx = MvvmCross.Mvx;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace LannoDor.Core.Services;

using Client.Extensions;
using LannoDor.Core.Interfaces;
using System;
using System.Linq;
using System.Reactive.Subjects;

public partial class AnnotationService : IAnnotationService
{
    TouchLayerResult OnTouchStart(Point point, float scale)
    {
        DismissTextAccessory();

        if (SelectedCountViewModel != null && !IsCountPaused)
            AddAnnotation(AnnotationType.Count, AnnotationToolState.Selected);
        if (IsCalibrating && CalibrationMeasure == null)
            AddAnnotation(AnnotationType.Calibrate, AnnotationToolState.Selected);

        var result = new TouchLayerResult();

        var annotation = FindAnnotationAtWorldCoord(point);

        // Tapping empty space in multiselect reuses the existing Selection annotation. The code
        // assumes one always exists, because the null-forgiving result is dereferenced right away.
        if (Multiselect && annotation == null)
        {
            annotation = MyAnnotations.FirstOrDefault(a => a.AnnotationType == AnnotationType.Selection)!;
            annotation.SetState(AnnotationState.Initialized);
        }

        FocusedAnnotation = annotation;

        if (annotation?.State == AnnotationState.Initialized)
        {
            var actualDocSize = new Client.Entities.Annotations.Size(DocumentViewerViewModel.Width, DocumentViewerViewModel.Height);

            // The document is scaled against a 3456 x 2592 reference on its longer side. For
            // example, a width of 6912 gives ds = 2, so InitialScale is half the main zoom.
            var ds = actualDocSize.Width >= actualDocSize.Height ? actualDocSize.Width / AnnotationViewModel.A0Width : actualDocSize.Height / AnnotationViewModel.A0Width;

            annotation.InitialScale = _annotationManager.GetZoom("Main") / ds;
        }

        // Touching an annotation that is only initialized while no tool is selected removes it,
        // and the touch ends with nothing focused.
        if (FocusedAnnotation?.State == AnnotationState.Initialized
             && AnnotationSelectedState == AnnotationToolState.Unselected)
        {
            RemoveAnnotation(annotation!, false);
            annotation = null;
        }

        if (annotation == null)
        {
            FocusedAnnotation = null;

            return result;
        }

        var localPoint = annotation.ToLocalRotation(point);

        // Handle multiselect change, this is needed to deactivate a previous selection when first pencil selection or first rectangle sleecion happens.
        // Must not be done when move is enabled in the multiselect mode because the next check already does it (when bounding box doesn't retain the point the annotation is selected or initialized)
        if (!Multiselect && FocusedAnnotation != null && FocusedAnnotation.State == AnnotationState.Selected && !FocusedAnnotation.RetainsTouchAt(localPoint))
        {
            var selectedAnnotation = FocusedAnnotation;
            FocusedAnnotation = null;
            if (annotation == selectedAnnotation)
                return result;
        }

        //| we track this to know if annotation is touched() and tapped()
        annotation.SkipSaveOnTouchEnd = false;
        annotation.IsMoving = false;

        // PreviousX and PreviousY hold the world point. OnTouchMove computes its delta from them
        // and advances them by that delta after each move.
        annotation.PreviousX = point.X;
        annotation.PreviousY = point.Y;

        switch (annotation.State)
        {
            case AnnotationState.Initialized:
                {
                    annotation.CanBeModified = true;
                    annotation.SetState(AnnotationState.BeingDrawn);

                    if (annotation.HasPencilBehavior)
                    {
                        annotation.AddStroke();
                        annotation.AddPoint(localPoint);
                        // Plain pencils skip the save on touch end, while measure pencils keep the
                        // save so the measure data added later is stored.
                        annotation.SkipSaveOnTouchEnd = !annotation.IsMeasure; //Pencil has measure features added later. They otherwsie would be lost here.

                        if (annotation.IsMeasure)
                            UpdateMeasureGroups(annotation.Id);
                    }

                    if (annotation.HasLineBehavior)
                    {
                        annotation.AddStroke();
                        annotation.AddPoint(localPoint);
                    }

                    if (annotation.HasPolylineBehavior)
                    {
                        annotation.AddStroke();
                        annotation.AddPoint(localPoint);
                    }

                    if (annotation.HasShapeBehavior)
                        annotation.AddResizeHandles(localPoint);

                    if (annotation.IsCount)
                    {
                        var info = annotation.CountInfo;

                        annotation.AddResizeHandles(localPoint);
                        annotation.ResizeFromBottomRight(info.DefaultSize, true, true);

                        // Counts are complete after one tap. They are sized to the default and
                        // saved at once, and focus is cleared so the next tap adds a new count.
                        AddOrUpdate(annotation.ToAnnotation(), false).FireAndForget();

                        FocusedAnnotation = null;
                    }

                    // Don't allow adding a Resource twice at the same place (easy to accidently tap twice).
                    // (annotation.AddResource(info) adds the resource.)
                    if (annotation.HasResourceBehavior && Enumerable.Any(annotation.Strokes) == false)
                    {
                        annotation.AddStroke();
                        annotation.AddPoint(localPoint);

                        DocumentViewerViewModel.UnselectAnnotation.Execute(annotation.AnnotationType);

                        if (annotation.AnnotationType == AnnotationType.Image)
                            ShowSelectPhoto(annotation, true, true);
                        else if (annotation.AnnotationType == AnnotationType.Issue)
                            ShowIssue(annotation, true, true);
                        else if (annotation.AnnotationType == AnnotationType.WorkflowPin)
                            ShowWorkflowPinLink(annotation, true, true);
                    }

                    break;
                }
            case AnnotationState.Unselected:
                {
                    FocusedAnnotation = null;
                    annotation = null;

                    // Don't allow to start drawing another annotation inside the bounds of an unselected annotation
                    // This is mainly about handling the measure Point capability
                    // We needed to unselect instead of showing an expanded tabbar because of #87370
                    result.GiveBackTouchToView = true;
                    break;
                }
            case AnnotationState.BeingEdited:
            case AnnotationState.Selected:
                {
                    // In multiselect every selected annotation receives the same touch start, and
                    // each one decides between rotating, moving and using a handle.
                    var a = Multiselect ? SelectedAnnotations : [annotation];
                    foreach (var annotationToTouchStart in a)
                    {
                        annotationToTouchStart.IsRotating = annotationToTouchStart.CanRotate
                            && annotationToTouchStart.RotationBoundingBox != null
                            && annotationToTouchStart.TouchBoundsAt(localPoint, annotationToTouchStart.RotationBoundingBox!);
                        var isMoving = !annotationToTouchStart.IsRotating && annotationToTouchStart.TouchesMoveHandle(localPoint);

                        if (isMoving)
                        {
                            annotationToTouchStart.SetSelectedPoint(null);
                            continue;
                        }

                        // Skip resize handles when it's a highlighter. 
                        // This allows to move a highlighter with one finger without a risk of accidently resizing it when two fingers are on screen 
                        if (annotationToTouchStart.AnnotationType == AnnotationType.Highlighter)
                            continue;

                        //Handle touch and selections of handles
                        if (annotationToTouchStart.HasShapeBehavior || annotationToTouchStart.IsCount || annotationToTouchStart.HasLineBehavior || annotationToTouchStart.HasPolylineBehavior)
                        {
                            var hasSelectedHandle = annotationToTouchStart.FindHandleAt(localPoint);

                            if (annotationToTouchStart.IsRotating == false)
                            {
                                //Process point resizing only if we are closed to a handle
                                if (hasSelectedHandle != null && hasSelectedHandle.IsEmpty() == false && (!annotationToTouchStart.HasShapeBehavior || (annotationToTouchStart.HasShapeBehavior && hasSelectedHandle!.PointIndex != 4)))
                                {
                                    annotationToTouchStart.SetState(AnnotationState.BeingEdited);
                                    annotationToTouchStart.SetSelectedPoint(hasSelectedHandle);
                                }
                                else
                                {
                                    annotationToTouchStart.SetSelectedPoint(null);
                                }
                            }
                        }
                    }

                    // Trigger the event for multiple selected and selected annotations (single keeps on moving transparently without extra actions to do)
                    _touchEditStartedSubject.OnNext(a);

                    result.ModifiedAnnotations = a;
                    return result;
                }
            case AnnotationState.BeingDrawn:
                {
                    if (annotation.HasPolylineBehavior)
                    {
                        var st = annotation.Strokes.FirstOrDefault();
                        var pointsNumber = st.Points.Length;

                        if (pointsNumber > 0)
                        {
                            // Once a polyline line has two points and line measuring is on, each
                            // new tap adds another vertex.
                            if (pointsNumber > 1 && annotation.AnnotationType == AnnotationType.Line
                                && DocumentViewerViewModel.LineMeasureState)
                            {
                                annotation.CanBeModified = true;
                                DocumentViewerViewModel.LineMeasureState = true;

                                annotation.AddPoint(localPoint);
                            }
                        }
                    }
                    break;
                }
            default:
                return result;
        }

        result.ModifiedAnnotations = annotation != null ? [annotation] : [];

        return result;
    }

    TouchLayerResult OnTouchMove(Point point, float scale)
    {
        if (DisableMove)
            return new TouchLayerResult();

        var annotation = FindAnnotationAtWorldCoord(point);
        var result = new TouchLayerResult();

        if (annotation == null)
        {
            FocusedAnnotation = null;

            return result;
        }

        var localPoint = annotation.ToLocalRotation(point);
        var delta = point.Delta(new Point(annotation.PreviousX, annotation.PreviousY));

        // Annotations owned by someone else stay untouched unless editing others is allowed. In
        // that case the result has no modified annotations.
        if (annotation.IsOwner || CanEditOtherAnnotations)
        {
            switch (annotation.State)
            {
                case AnnotationState.Selected:
                    {
                        //selection bounds are bigger than annotation bounds and subsequently we need to override handles
                        FocusedAnnotation = annotation;

                        var a = Multiselect ? SelectedAnnotations : [annotation];
                        foreach (var annotationState in a)
                        {
                            if (annotationState.IsRotating)
                            {
                                annotationState.RotateTo(point);
                            }
                            else
                            {
                                //ios selection fix, we force iio to realize we are in editing mode so that it doesn't mess
                                //with the selectionlayer which moves to look like it is chaging selection. 
                                //Same thing happens when resizing.
                                if (_deviceInfo.IsIos())
                                    annotationState.SetState(AnnotationState.BeingEdited);

                                annotationState.Move(delta);
                            }

                            //We need to track the shape previous TouchLayerView x and y 
                            //relative the annotation bounds
                            annotationState.PreviousX = annotationState.PreviousX + delta.X;
                            annotationState.PreviousY = annotationState.PreviousY + delta.Y;
                        }

                        result.ModifiedAnnotations = a;
                        return result;
                    }
                case AnnotationState.BeingDrawn:
                    {
                        //selection bounds are bigger than annotation bounds and subsequently we create handles
                        if (annotation.HasPencilBehavior)
                        {
                            FocusedAnnotation = annotation;

                            if (annotation.HasStraightLineSnappingBehavior)
                                localPoint = TrySnapPointToStraightLine(annotation, localPoint, scale);

                            annotation.AddPoint(localPoint);

                            if (annotation.IsMeasure)
                            {
                                annotation.IsResizing = true;
                                UpdateMeasureGroups(annotation.Id);

                                if (annotation.AnnotationType == AnnotationType.Area && annotation.DisplayMeasure)
                                    _refreshMeasureAreaSubject.OnNext(annotation);
                            }

                            //In case of a plain pencil we split the pencil so it doesn't overflow on xlarge documents
                            //We do it at a == 127 touches to have an augmentation of duplication proportional to the size of the drawn elements
                            if (annotation.AnnotationType == AnnotationType.Pencil && annotation.Strokes.Last().Points.Length > 127)
                            {
                                // The full piece is unselected and skips the save on touch end, so
                                // only the continuing pencil goes on drawing.
                                annotation.SetState(AnnotationState.Unselected);
                                annotation.SkipSaveOnTouchEnd = true;
                                annotation.SetSelectedPoint(null);

                                //Add new pencil
                                AddAnnotation(AnnotationSelectedType, AnnotationSelectedState, false);

                                //Duplicate the last part of the previous pencil into the new pencil to keep on having the last drawn paths
                                var lastPoints = annotation.Strokes.Last().Points.Skip(Math.Max(0, 125)).Take(3).Select(p => new Point(p)).ToArray();

                                var newPencil = FindAnnotation(_lockList.LastOrDefault())!;
                                newPencil.AddStroke();
                                newPencil.Strokes.Last().Points = lastPoints;
                                newPencil.SkipSaveOnTouchEnd = true;
                                newPencil.SetState(AnnotationState.BeingDrawn);

                                //Store a faked attachment to pencils to the pencil we just splitted to augment the chances of a hit on measure group when touching.
                                newPencil.PencilAttachedToId = annotation.PencilAttachedToId == null ? annotation.Id : annotation.PencilAttachedToId;
                            }
                        }

                        if (annotation.HasLineBehavior || annotation.HasResourceBehavior)
                        {
                            //selection bounds are bigger than annotation bounds and subsequently we create handles
                            FocusedAnnotation = annotation;

                            // A line with only its start point gets a second point on the first
                            // move. It is selected as point 1 so MoveSelectedPoint drags the end
                            // and the start is kept.
                            if (annotation.HasLineBehavior && annotation.Strokes[0].Points.Length < 2)//the measure view state is changing InTouchMove so we need to update the line data in order not to lose the first point drawn
                            {
                                annotation.AddPoint(localPoint, true);
                                var tuched = new TouchedPoint(annotation.Id, 0, 1, 1);
                                annotation.SetSelectedPoint(tuched);
                            }

                            annotation.MoveSelectedPoint(localPoint);
                        }



                        if (annotation.HasAccessoryBehavior)
                        {
                            SetAccessoryPosition(new Point(annotation.GetFirstPoint()), annotation.AccessoryOrientation);
                        }

                        if (annotation.HasShapeBehavior || annotation.IsCount)
                        {
                            //selection bounds are bigger than annotation bounds and subsequently we create handles
                            FocusedAnnotation = annotation;

                            if (annotation.HasShapeBehavior)
                            {
                                // This maps the sign of each delta axis to 0, 1 or 2 and picks a
                                // handle in a 3x3 grid (index = row * 3 + column). For example,
                                // dragging right and down gives 2 * 3 + 2 = 8, the bottom-right
                                // handle.
                                var offsetX = delta.X < 0 ? 0 : delta.X == 0 ? 1 : 2;
                                var offsetY = delta.Y < 0 ? 0 : delta.Y == 0 ? 1 : 2;

                                int index = offsetY * 3 + offsetX;

                                if (annotation.IsNewHyperlink)
                                    DocumentViewerViewModel.ShowCreateHyperlinkToast(true, true);

                                // An Instruction shown as an icon expands on its first drag. It
                                // leaves icon mode and resizes to its current bounding box at the
                                // current zoom.
                                if (annotation.AnnotationType == AnnotationType.Instruction && annotation.HyperlinkInfo?.IconMode is true)
                                {
                                    annotation.HyperlinkInfo.IconMode = false;

                                    var rect = new Client.Entities.Annotations.Rectangle(annotation.BoundingBox.TopLeft(), annotation.BoundingBox.Size);

                                    annotation.InitialScale = annotation.GetInitialScaleForZoom();

                                    annotation.ResizeFromBottomRight(rect.Size, false, true);
                                }

                                annotation.SetSelectedPoint(new TouchedPoint(annotation.Id, 0, index, 1));
                            }

                            annotation.ResizeFromHandle(annotation.GetSelectedPointInfo(), localPoint, true, true);
                        }
                        break;
                    }
                case AnnotationState.BeingEdited:
                    {
                        // A move in progress drags every selected annotation by the same delta, so
                        // the whole selection stays aligned.
                        if (annotation.IsMoving)
                        {
                            FocusedAnnotation = annotation;

                            var ss = Multiselect ? SelectedAnnotations : [annotation];

                            foreach (var annotationState in ss)
                            {
                                annotationState.SetState(AnnotationState.BeingEdited);
                                annotationState.Move(delta);

                                //We need to track the shape previous TouchLayerView x and y 
                                //relative the annotation bounds
                                annotationState.PreviousX = annotationState.PreviousX + delta.X;
                                annotationState.PreviousY = annotationState.PreviousY + delta.Y;
                            }

                            result.ModifiedAnnotations = ss;
                            return result;
                        }

                        if (!Multiselect)
                        {
                            if (annotation.HasShapeBehavior || annotation.IsCount)
                            {
                                FocusedAnnotation = annotation;

                                var selectedPointInfo = annotation.GetSelectedPointInfo();

                                // Handle Instruction shape edit
                                if (annotation.IsNewHyperlink)
                                    DocumentViewerViewModel.ShowCreateHyperlinkToast(true, true);

                                if (annotation.AnnotationType == AnnotationType.Instruction && annotation.HyperlinkInfo?.IconMode is true)
                                {
                                    annotation.HyperlinkInfo.IconMode = false;

                                    var rect = new Client.Entities.Annotations.Rectangle(annotation.BoundingBox.TopLeft(), annotation.BoundingBox.Size);

                                    annotation.InitialScale = annotation.GetInitialScaleForZoom();

                                    annotation.ResizeFromBottomRight(rect.Size, true, true);
                                }
                                else
                                {
                                    annotation.ResizeFromHandle(selectedPointInfo, localPoint, true, true);
                                }
                            }

                            if (annotation.HasLineBehavior || annotation.HasPolylineBehavior)
                            {
                                FocusedAnnotation = annotation;

                                annotation.MoveSelectedPoint(localPoint);
                                
                                UpdateMeasureGroups(annotation.Id);

                                // Calibration needs at least two points before its measured length
                                // is pushed. A missing measure is pushed as zero.
                                if (annotation.AnnotationType == AnnotationType.Calibrate &&
                                    annotation.Strokes.First().Points.Length > 1)
                                    SetMeasuredCalibration(annotation.Measure != null ? (double)annotation.Measure.Perimeter.Value : 0);

                                if (annotation.IsAreaMeasure && annotation.Measure.CalibrationRatio > 0)
                                    _refreshMeasureAreaSubject.OnNext(annotation);
                            }

                            if (annotation.HasAccessoryBehavior)
                            {
                                SetAccessoryPosition(new Point(annotation.GetFirstPoint()), annotation.AccessoryOrientation);
                            }
                        }
                        break;
                    }
                default:
                    return result;
            }
        }
        else
        {
            annotation = null;
        }

        result.ModifiedAnnotations = annotation != null ? [annotation] : [];
        return result;
    }

    // Experimenting
    private Point TrySnapPointToStraightLine(AnnotationViewModel annotation, Point newPoint, float scale)
    {
        var strokePoints = annotation.Strokes.Safe().LastOrDefault()?.Points;
        strokePoints = strokePoints.Safe().ToArray();

        // Snapping only acts while the last stroke holds exactly two points, its start and one
        // more sample. That sample fixes the direction; later points are tested against that same
        // direction because the stroke keeps two points after each snap.
        if (strokePoints.Count() == 2)
        {
            var quarter = Math.PI / 2;
            Point p0 = strokePoints.First();
            Point p1 = strokePoints.Last();
            Line initialStraightLine = new Line(p0, p1, "");
            Line userLine = new Line(p0, newPoint, "");

            // Extract the radians and align to nearest quarter
            float radians = initialStraightLine.Radians;
            // The stroke angle is rounded to the nearest multiple of PI/2. For example 1.4 radians
            // gives round(0.89) = 1, so the line snaps to PI/2, which is vertical.
            double nearestQuarterRadians = Math.Round(radians / quarter) * quarter;

            // Rotate initial straight line to nearest quarter
            var matrix = Matrix<double>.Build.DenseIdentity(3);

            matrix.Rotate(nearestQuarterRadians);
            // Rotating the unit vector (1, 0) by the rounded angle gives the axis direction.
            // Adding it to p0 builds a line along that axis from the stroke start.
            var rotatedP1 = matrix.Transform(new Point(1, 0)); // Unit vector of 1 pointing to same direction as the line to rotate (up)
            Line rotatedStraightLine = new Line(p0, p0 + rotatedP1, "");

            // Find point on rotated straight line m nearest to the user drawn line => mf
            // Make the choice based on user drawn line end coordinates.
            // The goal is to snap user drawn line to rotated straight line, if those to lines are close enough.
            Line mLine = userLine.ProjectTo(rotatedStraightLine);

            // Compute snapping zone threshold usong sensitivity setting (in pixels) taking the current zoom into account
            float snappingZoneThreshold = (_straightLineDrawingSensitivity * 5) / scale;

            // If distance is shorter than the snapping zone threshold, snap the user drawn line accordingly
            if ((newPoint - mLine.End).Hypotenuse() < snappingZoneThreshold)
            {
                annotation.RemoveLastPoint();
                return mLine.End;
            }
        }

        return newPoint;
    }
}
