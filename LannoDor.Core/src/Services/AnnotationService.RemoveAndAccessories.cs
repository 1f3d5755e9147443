/*
 * Removes annotations from their layers and the backend, opens popups and the text accessory for
 * an annotation, and turns touch and pinch gestures into annotation changes. The layers view model
 * and the text accessory are held only through weak references, so their getters return null once
 * the target is collected. RemoveAnnotation is the central delete path: DismissTextAccessory calls
 * it for blank text annotations, and RemoveSelectedNonTemporaryAnnotations uses DeleteAnnotations.
 * Backend calls for removal, workflow pin deletion and pinch resizing are not awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    public void RemoveSelectedNonTemporaryAnnotations()
    {
        // The query is materialized before UnselectAllAnnotations runs, so the list holds the
        // selection as it was when the call began, not as it is after unselecting.
        var selectedAnnotations = MyAnnotations.Where(a => a.IsSelected && !a.IsTemporary)
            .ToList();
        UnselectAllAnnotations();
        DeleteAnnotations(selectedAnnotations);
    }

    public ViewModels.Viewer.SimpleLayersViewModel? CurrentSimpleLayersViewModel
    {
        get
        {
            if (_currentSimpleLayersViewModel is null)
            {
                return null;
            }
            // Returns null both when no view model was set and when the weakly referenced one has
            // been collected.
            return _currentSimpleLayersViewModel.TryGetTarget(out var model) 
                ? model 
                : null;
        }
        set
        {
            if (value is null)
            {
                _currentSimpleLayersViewModel = null;
            }
            else
                _currentSimpleLayersViewModel = new WeakReference<ViewModels.Viewer.SimpleLayersViewModel>(value);
        }
    }

    public AnnotationViewModel? CurrentAnnotationInAccessory { get; set; }

    public void RemoveAnnotation(AnnotationViewModel annotation, bool forceDelete = false)
        => RemoveAnnotation(new []{annotation}, forceDelete);

    /// <summary>
    /// When a simple layers view model is current, the call goes wholly to its DeleteAnnotation and
    /// the passed annotations and forceDelete are ignored.
    /// </summary>
    public void RemoveAnnotation(IEnumerable<AnnotationViewModel> annotations, bool forceDelete = false)
    {
        if (CurrentSimpleLayersViewModel != null)
        {
            CurrentSimpleLayersViewModel.DeleteAnnotation();
            return;
        }

        if (annotations.None()) return;
        // Without forceDelete, annotations flagged CannotBeDeleted are dropped: of three
        // annotations with one flagged, two go on to the later steps.
        var viewModels = forceDelete
            ? annotations.ToArray()
            : annotations.Where(a => !a.CannotBeDeleted).ToArray();

        foreach (var annotation in viewModels)
        {
            var layer = AllLayers.FirstOrDefault(l => l.Annotations.Any(a => a.Id == annotation.Id));
            
            // An annotation found in no layer is skipped here but still goes through the backend
            // removal and the cleanup steps below.
            if (layer is null)
            {
                continue;
            }
            
            layer.Annotations.Remove(annotation);
        }

        if (viewModels.Any(a => a.AnnotationType == AnnotationType.Measurement))
        {
            // Removing any measurement resets the measured calibration to 0 and reapplies the
            // viewer's selected ratio.
            SetMeasuredCalibration(0);
            SetSelectedRatio(DocumentViewerViewModel?.SelectedRatio);
        }

        var workflows = viewModels.Where(a => a.AnnotationType == AnnotationType.WorkflowPin).ToArray();
        if (workflows.Any())
        {
            foreach (var wf in workflows)
            {
                // Each workflow pin is deleted by its own call, one per pin, and none of them is
                // awaited.
                _workflowService.DeleteWorkflowPin(wf.Id)
                    .Safe()
                    .FireAndForget();
            }
        }
        
        // Annotations with BypassSave leave their layer but are not sent to the backend removal.
        var remove = viewModels
            .Where(a => !a.BypassSave)
            .Select(a => a.ToAnnotation()).ToArray();
        Remove(remove)
            .FireAndForget();
        
        // Focus is cleared only when the focused annotation is among those removed.
        if (viewModels.Any(a => a.Id == FocusedAnnotation?.Id))
            FocusedAnnotation = null;

        var viewerViewModels = annotations
            .Where(a =>
                a.AnnotationType == AnnotationType.HyperlinkWebContent ||
                a.AnnotationType == AnnotationType.HyperlinkWorkflowPinLink ||
                a.AnnotationType == AnnotationType.HyperlinkPhoto);

        foreach (var viewerModel in viewerViewModels)
        {
            // Viewer panes are keyed by the annotation Id as a string.
            DocumentViewerViewModel!.Close(viewerModel.Id.ToString());
        }

        RefreshSelectedAnnotations();

        if (viewModels.Any(a => a.IsMeasure))
        {
            viewModels
                .Where(a => a.IsMeasure)
                .Do(a => _measureAnnotationDeletedSubject.OnNext(a.Id))
                .Select(a => a.Group.Id)
                .Distinct()
                .Do(id => UpdateMeasureGroups(null, id, false, true));
        }
    }

    /// <summary>
    /// Area measures first get their pixel count recomputed without cancellation, then each measure
    /// group is updated once.
    /// </summary>
    public void RefreshMeasures(IEnumerable<AnnotationViewModel> annotations)
    {
        var measures = annotations.Safe().Where(a => a.IsMeasure).ToArray();

        foreach (var measure in measures.Where(a => a.IsAreaMeasure))
        {
            _annotationManager.CountPixelsForArea(CancellationToken.None, measure.Id, measure.AnnotationManagerContextId);
        }

        //update relevant measure groups
        foreach (var id in measures.Select(a => a.Group?.Id).Where(id => id is not null).Distinct())
        {
            UpdateMeasureGroups(null, id, false, false);
        }
    }

    /// <summary>
    /// Does nothing when no layer holds an annotation with this Id.
    /// </summary>
    public void RemoveAnnotationFromLayer(Guid annotationId)
    {
        var layer = AllLayers
            .FirstOrDefault(l => l.Annotations.Any(a => a.Id == annotationId));

        var viewModel = layer?.Annotations?.FirstOrDefault(a => a.Id == annotationId);

        if (layer is null || viewModel is null)
        {
            return;
        }

        layer.Annotations.Remove(viewModel);
    }
    
    public void SetAccessoryPosition(Point? p, AccessoryOrientation orientation)
    {
        // A null point or an absent accessory makes the call a no-op.
        if (p is not null && TextAccessory != null)
        {
            TextAccessory.SetAccessoryPositionAndOrientation(p,orientation);
        }
    }

    public void ShowTextAccessory(AnnotationViewModel annotation, object targetView = null)
    {
        // An accessory open for a different annotation is dismissed first, which can delete that
        // annotation when it is blank text.
        if (TextAccessory != null && TextAccessory.GetAnnotationId() != annotation.Id )
        {
            DismissTextAccessory();
        }
        // Off iOS, a missing anchor is replaced by the rect the annotation manager computes; on
        // iOS the given targetView is passed on unchanged.
        if (!_deviceInfo.IsIos() && targetView == null)
        {
            targetView = _annotationManager.GetAccessoryPositionRect(annotation);
        }

        // The popover is shown on the document viewer, or on the simple layers view model when
        // there is no viewer.
        CurrentAnnotationInAccessory = annotation;
        (DocumentViewerViewModel ?? (BaseViewModel)CurrentSimpleLayersViewModel)
            .ShowPopoverViewModel<TextAccessoryViewModel>(targetView, null, annotation.Id.ToString());
    }

    public void ShowSelectPhoto(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false)
    {
        // A newly created annotation is marked as having its popup shown before the viewer command
        // runs.
        if(annotationJustCreated) annotation.IsPopupShown = true;
        DocumentViewerViewModel.ShowSelectPhoto.ExecuteIfPossible(annotation.Id);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowIssue(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false)
    {
        if(annotationJustCreated) annotation.IsPopupShown = true;
        DocumentViewerViewModel.ShowIssue.ExecuteIfPossible(annotation.Id);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowWorkflow(AnnotationViewModel annotation, bool unselectAnnotation = true)
    {
        // Annotations without a workflow id, or with an empty Guid, open nothing and stay
        // selected.
        if (annotation?.WorkflowPinInfo?.WorkflowId == null || annotation.WorkflowPinInfo.WorkflowId == Guid.Empty) return;
        DocumentViewerViewModel.ShowWorkflow.ExecuteIfPossible(annotation.Id);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowWorkflowPinLink(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false)
    {
        if (annotationJustCreated) annotation.IsPopupShown = true;
        DocumentViewerViewModel.ShowWorkflowPinLink.ExecuteIfPossible(annotation);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowViewHyperlink(AnnotationViewModel annotation, bool unselectAnnotation = true)
    {
        DocumentViewerViewModel.ShowHyperlinkPopup.ExecuteIfPossible(annotation);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowEstimateLegend(SmartPathAnnotationViewModel annotation, bool unselectAnnotation = true)
    {
        DocumentViewerViewModel.ShowEstimateLegendPopup.ExecuteIfPossible(annotation);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowEstimateStickyNote(SmartPathAnnotationViewModel annotation, bool unselectAnnotation = true)
    {
        DocumentViewerViewModel.ShowEstimateStickyNotePopup.ExecuteIfPossible(annotation);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    public void ShowEstimateComment(SmartPathAnnotationViewModel annotation, bool unselectAnnotation = true)
    {
        DocumentViewerViewModel.ShowEstimateCommentPopup.ExecuteIfPossible(annotation);
        if (unselectAnnotation) UnselectAnnotations(new[] { annotation });
    }

    /// <summary>
    /// Blank text annotations are deleted when the accessory closes, before Close runs and the
    /// reference is cleared.
    /// </summary>
    public void DismissTextAccessory()
    {
        if (TextAccessory != null)
        {
            if (CurrentAnnotationInAccessory != null)
            {
                CurrentAnnotationInAccessory.AccessoryShown = false;
                if (CurrentAnnotationInAccessory.AnnotationType == AnnotationType.Text && string.IsNullOrWhiteSpace(CurrentAnnotationInAccessory.Text))
                {
                    RemoveAnnotation(CurrentAnnotationInAccessory);
                }
            }
            TextAccessory.Close();
            TextAccessory = null;
            // Focus is cleared only when the tool state is Unselected, so an active tool keeps the
            // focused annotation.
            if (AnnotationSelectedState == AnnotationToolState.Unselected)
                FocusedAnnotation = null;
        }
    }
    
    public ITextAccessoryViewModel? TextAccessory 
    {
        get
        {
            if (WeakAccessory is null)
            {
                return null;
            }

            return WeakAccessory.TryGetTarget(out var accessory)
                ? accessory
                : null;
        }
        // Assigning null wraps a null target, so the getter then returns null.
        set => WeakAccessory = new WeakReference<ITextAccessoryViewModel>(value);
    }

    
    public bool InScrollMode { get; set; }

    public TouchLayerResult HandleTouch(Point point, TouchState state)
    {
        // The scale of the "Main" view is read on every touch event and passed to each handler.
        var scale = _annotationManager.GetScale("Main");

        TouchLayerResult result = null;
        switch (state)
        {
            case TouchState.Start:
                result = OnTouchStart(point, scale);
                break;
            case TouchState.Move:
                result = OnTouchMove(point, scale);
                break;
            case TouchState.End:
                result = OnTouchEnd(point, scale);

                // Only the first modified annotation decides whether focus is cleared at touch
                // end.
                var state1 = result.ModifiedAnnotations
                    .Safe()
                    .FirstOrDefault()?
                    .State;

                // Focus is cleared when that annotation ended Unselected and no touchable
                // annotation is still Initialized.
                if (state1 == AnnotationState.Unselected &&
                    TouchableAnnotations.All(x => x.State != AnnotationState.Initialized))
                {
                    FocusedAnnotation = null;
                }

                break;
            case TouchState.Tap:
                result = OnTap(point, scale);
                break;
            // TouchState.None clears focus and returns an empty result; states not listed leave
            // the result null.
            case TouchState.None:
                FocusedAnnotation = null;
                result = new();
                break;
        }

        return result;
    }

    public TouchLayerResult HandleZoom(Point point, double scale)
    {
        // By default the touch goes back to the view; it is kept only when an annotation is
        // actually resized.
        TouchLayerResult result = new() { GiveBackTouchToView = true };
        
        var accountId = _accountService.Account.Id;
        
        // The pinch acts only on a single selected annotation that can be resized or font-resized,
        // is hit at the point after rotation into its local frame, and is owned by the current
        // account unless the role may edit others.
        var ann = SelectedAnnotations.SingleOrDefaultSafe();
        if (ann == null || 
            (!ann.IsResizable && !ann.IsFontResizable) || 
            !ann.TouchBoundsAt(ann.ToLocalRotation(point)) || 
            ann.OwnerId != accountId && _projectRole.CanEditOtherAnnotations() == false
           )
        {
            return result;
        }

        // The snapshot taken before scaling is the "before" value of the size change notification.
        var originalAnn = ann.ToAnnotation();
        
        // Shape resizing wins over font resizing when both are allowed.
        if (ann.IsResizable)
        {
            ann.ResizeFromCenter(scale);
            result.GiveBackTouchToView = false;
        }
        else if (ann.IsFontResizable)
        {
            // The font size scales by the pinch factor: 12 with a scale of 1.5 becomes 18.
            ann.FontSize *= (float)scale;
            result.GiveBackTouchToView = false;
        }
        
        NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.Size, new[] {originalAnn}, new[] {ann.ToAnnotation()}, $"size:{ann.Id}"));
        
        // The annotation is saved and reported as modified only when its Modified flag is set; it
        // is reported as touched in either case.
        if (ann.Modified)
        {
            AddOrUpdate(ann.ToAnnotation(), false)
                .FireAndForget();
            result.ModifiedAnnotations = new[] {ann};
        }
        
        result.TouchedAnnotations = new[] { ann };
        return result;
    }
}
