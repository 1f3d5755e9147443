/*
 * Routes touches on the document to annotations and saves what a touch changed when it ends.
 * ReceiveTouch calls HandleTouch, but in count mode repeated calls with the same touch id reuse
 * the previous result. It then adjusts the selection, queues saves for modified annotations at
 * touch end and publishes them as saved. Empty annotations and measures can be removed, and fill
 * can be toggled with a before/after change record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Extensions;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.Services;

public partial class AnnotationService
{
    public IObservable<AnnotationViewModel[]> ObserveTouchEditStarted() => _touchEditStartedSubject;
    public IObservable<AnnotationViewModel[]> ObserveTouchEditSaved() => _touchEditSavedSubject;
    public IObservable<AnnotationViewModel> ObserveAnnotationAdded() => _annotationAddedSubject;

    #region Touch Handling

    public TouchLayerResult ReceiveTouch(Point point, TouchState touchState, string touchId = "")
    {
        TouchLayerResult result;
        // Example: in count mode, a second call with touch id "a" after one with "a" returns the
        // stored result without handling the touch again; blank ids always recompute.
        if (!IsCountMode || string.IsNullOrWhiteSpace(touchId) || touchId != _lastTouchId || _previousLayerResult == null)
        {
            result = _previousLayerResult = HandleTouch(point, touchState);
        }
        else
        {
            result = _previousLayerResult;
        }

        // Stored even when blank, so the next call compares against it.
        _lastTouchId = touchId;

        if (result.GiveBackTouchToView)
        {
            // When the view takes the touch back, no annotations are reported, saved or
            // unselected.
            result.TouchedAnnotations = Array.Empty<AnnotationViewModel>();
            return result;
        }

        // Ok, it's weird, but in WPF, on blur we need to redraw the measure because the caption is not refreshed
        if (!result.ModifiedAnnotations.Safe().Any())
        {
            // A start touch that modifies nothing clears the selection unless multiselect is on.
            if (touchState == TouchState.Start && !Multiselect)
            {
                UnselectAnnotations(TouchableAnnotations);
            }

            return result;
        }

        if (_deviceInfo.IsWPF() && !Multiselect && result.ModifiedAnnotations.Safe().Count() == 1)
        {
            var measure = result.ModifiedAnnotations.FirstOrDefault(a => a.IsMeasure && a.State == AnnotationState.BeingDrawn);
            if (measure != null)
            {
                _annotationManager.Draw(measure.Id, measure.AnnotationManagerContextId);
            }
        }

        if (touchState == TouchState.End)
        {
            var annotations = new List<AnnotationViewModel>();
            foreach (var annotation in result.ModifiedAnnotations)
            {
                if (!annotation.Modified || annotation.BypassSave)
                {
                    continue;
                }

                // Requires each modified annotation to have at least one stroke.
                var pointsCount = annotation.Strokes.First().Points.Length;
                // A measure with a single point is not saved or reported as saved.
                var isMeasure = pointsCount == 1 && annotation.IsMeasure;
                if (isMeasure)
                {
                    continue;
                }

                // Closed PDF issues sync their pin position instead of being stored with
                // AddOrUpdate; both calls run fire-and-forget, so ReceiveTouch does not wait for
                // them.
                if (annotation.AnnotationType != AnnotationType.ClosedPDFIssue)
                {
                    AddOrUpdate(annotation.ToAnnotation(), false).FireAndForget();
                }

                if (annotation.AnnotationType == AnnotationType.ClosedPDFIssue)
                {
                    SyncWorkflowPinPosition(annotation).FireAndForget();
                }

                annotations.Add(annotation);
                // Reinit move, resize, rotate and tap lock
                annotation.IsMoving = false;
                annotation.IsResizing = false;
                annotation.IsRotating = false;
            }

            // Published on every end touch, even with an empty array.
            _touchEditSavedSubject.OnNext(annotations.ToArray());
        }

        if (touchState == TouchState.Start && !Multiselect)
        {
            // At touch start, annotations touched now stay selected and all other touchable ones
            // are unselected.
            UnselectAnnotations(TouchableAnnotations.Except(result.ModifiedAnnotations));
        }

        if (touchState == TouchState.End)
        {
            // Measures are refreshed after their saves have been queued.
            RefreshMeasures(result.ModifiedAnnotations);
        }
        return result;
    }

    public AnnotationToolState AnnotationSelectedState { get; set; }

    public AnnotationType AnnotationSelectedType { get; set; }

    /// <summary>
    /// Removes entries of MyAnnotations still in Initialized state, or with accessory behavior but
    /// without valid bounds.
    /// </summary>
    public void RemoveEmptyLockedAnnotations()
    {
        var myEmptyAnnotations = MyAnnotations
            .Where(x => x.State == AnnotationState.Initialized ||
                (x.HasAccessoryBehavior && !x.HasValidBounds))
            .ToArray();
        RemoveAnnotation(myEmptyAnnotations);
    }

    private void RemoveEmptyMeasureAnnotations()
    {
        // Only measures without valid bounds are removed.
        var myEmptyAnnotations = MyMeasures
            .Where(x => !x.HasValidBounds)
            .ToArray();
        RemoveAnnotation(myEmptyAnnotations);
    }

    #endregion

    #region Fill anotations

    /// <summary>
    /// Only annotations with fill behavior are changed. Their state is captured before and after,
    /// so the change notification and the save carry both versions, while unselection covers the
    /// whole input.
    /// </summary>
    public void FillAnnotations(IEnumerable<AnnotationViewModel> annotations, bool isFilled, bool unselectAfter = true)
    {
        var selectedAnnotations = annotations.Where(a => a.HasFillBehavior).ToArray();
        var before = selectedAnnotations.Select(a => a.ToAnnotation()).ToArray();
        foreach (var annotation in selectedAnnotations)
        {
            annotation.IsFilled = isFilled;
        }

        var after = selectedAnnotations.Select(a => a.ToAnnotation()).ToArray();
        // The context id comes from the first fillable annotation and is null when none can be
        // filled.
        _annotationManager.Draw(selectedAnnotations.Select(a => a.Id), selectedAnnotations.FirstOrDefault()?.AnnotationManagerContextId);
        NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.Fill, before, after));
        AddOrUpdate(after, false).FireAndForget();
        if (unselectAfter)
        {
            UnselectAnnotations(annotations.ToArray());
        }

        // Multiselect is turned off after filling, back to edition mode.
        if (Multiselect)
        {
            DisableMultiSelect(EditionMode.Edition);
        }
    }

    #endregion
}
