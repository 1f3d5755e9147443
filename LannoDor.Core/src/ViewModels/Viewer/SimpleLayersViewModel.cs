/*
 * Turns touches on an annotation canvas into creating, selecting, moving, resizing, copying,
 * pasting and deleting annotations. A touch starts with HandleHitTest, which either creates a new
 * annotation for the active tool type or decides what the selected annotation will do: edit by a
 * handle, gain a polyline vertex, stay selected or be unselected. HandleTouchMoved then resizes,
 * moves or draws according to the annotation's state, and HandleTouchEnded settles that state and
 * clears the tool unless it is locked. The toggle commands switch tool states and clear the other
 * tools. SelectedAnnotation, the AnnotationViewModels list and the current context id are shared
 * by all of these; hit-test, touch-end and paste each refresh the context id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Logging;
using Document = LannoDor.Client.Entities.Document;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Rectangle = LannoDor.Client.Entities.Annotations.Rectangle;
using MvvmCross.Commands;
using Newtonsoft.Json;
using System.Windows.Input;
using Color = LannoDor.Client.Entities.Annotations.Color;

namespace LannoDor.Core.ViewModels.Viewer;

/// <summary>
/// Keeps its own list of annotation view models next to what the annotation manager holds, so
/// adding, pasting and deleting each update both.
/// </summary>
public class SimpleLayersViewModel : BaseViewerViewModel
{
    /// <summary>
    /// Backing field for AnnotationManager, resolved on first use; read it through the property,
    /// because the field stays null until then.
    /// </summary>
    private IAnnotationManager _annotationManager;
    private IMvxCommand _toggleCloud;
    private IMvxCommand _toggleMarker;
    private IMvxCommand _toggleHighlighter;
    private IMvxCommand _toggleText;
    private IMvxCommand _toggleArrowWithText;
    /// <summary>
    /// Applied only to newly created annotations whose TakesLineStyle is true.
    /// </summary>
    public LineStyle SelectedLineStyle { get; set; } = LineStyle.Solid;
    /// <summary>
    /// Searched in insertion order by HandleSingleTap, so among overlapping annotations the one
    /// added earliest is found first.
    /// </summary>
    public List<AnnotationViewModel> AnnotationViewModels = new List<AnnotationViewModel>();
    /// <summary>
    /// Anchor corner recorded at hit-test for shape tools; DrawAnnotation spans the rectangle from
    /// here to the current touch.
    /// </summary>
    private Point _firstShapePoint;
    /// <summary>
    /// Reset to null at each hit-test so that the first move of a drag starts from the touch
    /// itself.
    /// </summary>
    private Point _lastMovedPoint;
    private ICommand _pasteCommand;
    private ICommand _copyCommand;
    private ICommand _deleteCommand;
    
    #region Constructors
    /// <summary>
    /// Services come from the MvvmCross IoC container, so they must be registered before this view
    /// model is created.
    /// </summary>
    public SimpleLayersViewModel() : base(Mvx.IoCProvider.Resolve<IAnnotationService>(), Mvx.IoCProvider.Resolve<IAnalyticsService>())
    {
        _useObservableForColor = false;
        SelectedColor = Color.Red;
    }
    #endregion

    #region Properties

    public IAnnotationManager AnnotationManager => _annotationManager ??= Mvx.IoCProvider.Resolve<IAnnotationManager>();
    public string _currentAnnotationManagerContextId { get; set; }

    /// <summary>
    /// Cloud stays the active tool when its state ends as Locked or Selected; any other state
    /// clears every tool.
    /// </summary>
    public IMvxCommand ToggleCloud
    {
        get
        {
            return _toggleCloud ??= new MvxCommand(() =>
            {
                SetCurrentAnnotationState(
                    ref _cloudState,
                    () => CloudState, 
                    false,
                    false);
                
                UnselectAllAnnotationToolsExcept(CloudState == AnnotationToolState.Locked ||
                                                    CloudState == AnnotationToolState.Selected
                    ? AnnotationType.Cloud
                    : AnnotationType.Unknown);
            });
        }
    }
    
    /// <summary>
    /// Marker and highlighter stay active only when Locked, and they pass true as the first flag
    /// where the other tools pass false.
    /// </summary>
    public IMvxCommand ToggleMarker
    {
        get
        {
            return _toggleMarker ??= new MvxCommand(() =>
            {
                SetCurrentAnnotationState(
                    ref _markerState,
                    () => MarkerState, 
                    true,
                    false);
                
                UnselectAllAnnotationToolsExcept(MarkerState == AnnotationToolState.Locked ? AnnotationType.Marker : AnnotationType.Unknown);
            });
        }
    }

    public IMvxCommand ToggleHighlighter
    {
        get
        {
            return _toggleHighlighter ??= new MvxCommand(() =>
            {
                SetCurrentAnnotationState(
                    ref _highlighterState,
                    () => HighlighterState, 
                    true,
                    false);

                UnselectAllAnnotationToolsExcept(HighlighterState == AnnotationToolState.Locked ? AnnotationType.Highlighter : AnnotationType.Unknown);
            });
        }
    }

    /// <summary>
    /// Text is the only tool that passes true as the second flag, and it stays active only when
    /// Selected.
    /// </summary>
    public IMvxCommand ToggleText
    {
        get
        {
            return _toggleText ??= new MvxCommand(() =>
            {
                SetCurrentAnnotationState(
                    ref _textState,
                    () => TextState,
                    false,
                    true);
                
                UnselectAllAnnotationToolsExcept(TextState == AnnotationToolState.Selected ? AnnotationType.Text : AnnotationType.Unknown);
            });
        }
    }

    public IMvxCommand ToggleArrowWithText
    {
        get
        {
            return _toggleArrowWithText ??= new MvxCommand(() =>
            {
                SetCurrentAnnotationState(
                    ref _arrowWithTextState, 
                    () => ArrowWithTextState,
                    false,
                    false);

                UnselectAllAnnotationToolsExcept(
                    ArrowWithTextState == AnnotationToolState.Locked ||
                    ArrowWithTextState == AnnotationToolState.Selected
                        ? AnnotationType.ArrowWithText
                        : AnnotationType.Unknown);
            });
        }
    }
    /// <summary>
    /// Lets bound buttons re-query whether each toggle and measure tool can run.
    /// </summary>
    protected override void RaiseAnnotationToolsCanExecuteChanged()
    {
        RaiseMeasureToolsCanExecuteChanged();
        ToggleCloud.RaiseCanExecuteChanged();
        ToggleMarker.RaiseCanExecuteChanged();
        ToggleHighlighter.RaiseCanExecuteChanged();
        ToggleText.RaiseCanExecuteChanged();
        ToggleArrowWithText.RaiseCanExecuteChanged();
    }
    #endregion
    
    /// <summary>
    /// Null when nothing is selected; the touch handlers then return early.
    /// </summary>
    public AnnotationViewModel SelectedAnnotation { get; set; }

    /// <summary>
    /// Acts only when a handle was chosen at hit-test. Shapes other than Text resize from that
    /// handle, while lines and polylines move the chosen point itself.
    /// </summary>
    private void ResizeAnnotation(Point point)
    {
        if (SelectedAnnotation.GetSelectedPoint() != null)
        {
            var selectedPointInfo = SelectedAnnotation.GetSelectedPointInfo();
            if (SelectedAnnotation.HasShapeBehavior && SelectedAnnotation.AnnotationType != AnnotationType.Text)
                SelectedAnnotation.ResizeFromHandle(selectedPointInfo, point);
            else if (SelectedAnnotation.HasLineBehavior || SelectedAnnotation.HasPolylineBehavior)
                SelectedAnnotation.MoveSelectedPoint(point);
        }
    }

    /// <summary>
    /// Moves by the difference from the previous touch. On the first move after a hit-test,
    /// _lastMovedPoint is null and becomes a copy of the current point, so the annotation does not
    /// jump. A copy is stored so that later changes to the incoming point cannot change it.
    /// </summary>
    private void MoveAnnotation(Point point)
    {
        var delta = point.Delta(_lastMovedPoint ??= new Point(point));
        SelectedAnnotation.Move(delta);
            
        _lastMovedPoint = new Point(point);
    }

    /// <summary>
    /// Shapes rebuild their handles from the rectangle between the anchor and the touch, e.g.
    /// anchor (10,20) and touch (50,60). Pencils append every point. Lines keep two points: the
    /// second is added on the first move and then updated in place.
    /// </summary>
    private void DrawAnnotation(Point point)
    {
        SelectedAnnotation.SetState(AnnotationState.BeingDrawn);

        if (SelectedAnnotation.HasShapeBehavior)
        {
            var rectangle = new Rectangle(_firstShapePoint, point);            
            SelectedAnnotation.SetHandlesFromRectangle(rectangle);
        }
        else if (SelectedAnnotation.HasPencilBehavior)
        {
            SelectedAnnotation.AddPoint(point);
            AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
        }
        else if (SelectedAnnotation.HasLineBehavior)
        {
            // HandleHitTest adds a stroke for each annotation that lacks shape behaviour, so
            // First() has a stroke to return here.
            var points = SelectedAnnotation.Strokes.First().Points;
            var secondPoint = points.ElementAtOrDefault(1);
            if (secondPoint is null)
            {
                secondPoint = new Point(point);
                SelectedAnnotation.AddPoint(secondPoint);
            }
            else
            {
                secondPoint.Set(point.X, point.Y);
            }
            AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
        }
    }
    
    // Touch events
    public void HandleTouchMoved(Point point)
    {
        if (SelectedAnnotation is null)
            return;
        
        // The resize/move choice and the draw check are separate, so drawing runs whenever a tool
        // type is active, whatever happened above.
        if (SelectedAnnotation.State == AnnotationState.BeingEdited)
        {
            SelectedAnnotation.IsResizing = true;
            ResizeAnnotation(point);
        }
        else if (SelectedAnnotation.State == AnnotationState.Selected)
        {
            SelectedAnnotation.IsMoving = true;
            MoveAnnotation(point);
        }
        if (SelectedAnnotationType != AnnotationType.Unknown)
        {
            DrawAnnotation(point);
        }
    }
    
    /// <summary>
    /// The context id is recorded even when nothing is selected.
    /// </summary>
    public void HandleTouchEnded(Point point, string contextId)
    {
        _currentAnnotationManagerContextId = contextId;
        if (SelectedAnnotation is null)
            return;
        
        // Clearing the chosen handle stops the next drag from resizing.
        SelectedAnnotation.SetSelectedPoint(null);
        
        if (SelectedAnnotation.IsMoving)
        {
            // Only a drag that moved the annotation switches container animation off.
            AnnotationManager.SetContainersAnimationState(false,  _currentAnnotationManagerContextId );
        }
        SelectedAnnotation.IsResizing = false;
        SelectedAnnotation.IsMoving = false;
        
        // On WPF, a text annotation that is still Initialized under a Selected text tool is opened
        // for typing here: it becomes Selected, its text accessory is shown, and the tools are
        // cleared.
        if (DeviceInfo.IsWPF())
        {
            if (SelectedAnnotationState == AnnotationToolState.Selected &&
                SelectedAnnotation.State == AnnotationState.Initialized &&
                SelectedAnnotation.AnnotationType == AnnotationType.Text)
            {
                SelectedAnnotation.SetState(AnnotationState.Selected);
                AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
                _annotationService.ShowTextAccessory(SelectedAnnotation, null);
                UnselectAllAnnotationToolsExcept(AnnotationType.Unknown);
            }
        }
        
        // An arrow with text that has just been drawn gets the same treatment on every platform.
        if (SelectedAnnotationState == AnnotationToolState.Selected &&
            SelectedAnnotation.State == AnnotationState.BeingDrawn &&
            SelectedAnnotation.AnnotationType == AnnotationType.ArrowWithText)
        {
            SelectedAnnotation.SetState(AnnotationState.Selected);
            AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
            _annotationService.ShowTextAccessory(SelectedAnnotation, null);
            UnselectAllAnnotationToolsExcept(AnnotationType.Unknown);
        }
        
        // A finished handle edit returns to Selected and is redrawn; a finished move needs no
        // state change.
        if (SelectedAnnotation.State == AnnotationState.Selected || SelectedAnnotation.State == AnnotationState.BeingEdited)
        {
            if (SelectedAnnotation.State == AnnotationState.BeingEdited)
            {
                SelectedAnnotation.SetState(AnnotationState.Selected);
                AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
            }
        }
        else if (SelectedAnnotationType != AnnotationType.Unknown)
        {
            // Pencil strokes also keep the final lift-off point.
            if (SelectedAnnotation.HasPencilBehavior)
            {
                SelectedAnnotation.AddPoint(point);
                AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
            }
            // A locked tool keeps SelectedAnnotationType set, so the next touch creates another
            // annotation of the same type.
            if (SelectedAnnotationState == AnnotationToolState.Locked)
                return;

            // Polylines are not unselected here, so they stay in their drawing state.
            if (!SelectedAnnotation.HasPolylineBehavior)
            {
                SelectedAnnotation.SetState(AnnotationState.Unselected);
                UnselectAllAnnotationToolsExcept(AnnotationType.Unknown);
            }
            // Ends a single-use tool after one annotation.
            SelectedAnnotationType = AnnotationType.Unknown;
        }
    }
    public bool IsInScrollMode => _annotationService.InScrollMode;
    
    // This sets the interaction mode and prepares any new annotations
    public TouchLayerResult HandleHitTest(Point point, string annotationManagerContextId)
    {
        // The context id is updated before anything else, because canvas size and annotation
        // creation below depend on it.
        _currentAnnotationManagerContextId = annotationManagerContextId;
        
        // Handling work around to be able to deselect the current annotation
        // If the current state is Unselected and the SelectedAnnotationType is not unknown and the user clicked
        // somewhere in the image (same thing when clicking on something that is not an annotation) then unselect current annotation
        if (SelectedAnnotationState == AnnotationToolState.Unselected && SelectedAnnotation is not null && SelectedAnnotationType != AnnotationType.Unknown)
        {
            UnselectAllAnnotations();
            SelectedAnnotation = null;
            SelectedAnnotationType = AnnotationType.Unknown;
        }
        
        // Starts empty; fields are filled only on the paths that change or claim the touch.
        TouchLayerResult result = new();
        
        // Makes MoveAnnotation start each drag from the touch itself.
        _lastMovedPoint = null;

        if (SelectedAnnotationType != AnnotationType.Unknown)
        {
            // A new annotation replaces any selection.
            UnselectAllAnnotations();
            
            Size size = AnnotationManager.GetCanvasSize(_currentAnnotationManagerContextId);
            
            // The document is half the canvas size, e.g. an 800x600 canvas gives 400x300.
            Document document = new Document()
            {
                Width = (int)size.Width / 2,
                Height = (int)size.Height / 2,
            };
            SelectedAnnotation = new AnnotationViewModel(SelectedAnnotationType, SelectedColor, document, _currentAnnotationManagerContextId);
            SelectedAnnotation.CanBeModified = true;
  
            if (SelectedAnnotation.TakesLineStyle)
            {
                SelectedAnnotation.LineStyle = SelectedLineStyle;
            }
            
            // Added to the local list first, so tap selection can find it later.
            AnnotationViewModels.Add(SelectedAnnotation);

            // Handling annotations
            if (SelectedAnnotation.HasShapeBehavior)
            {
                SelectedAnnotation.AddResizeHandles(point);
                _firstShapePoint = point;
            }
            else
            {
                // Every other type starts with one stroke holding the touch point.
                SelectedAnnotation.AddStroke();
                SelectedAnnotation.AddPoint(point);
                // Polylines enter BeingDrawn at once and clear the tool type. Later touches then
                // reach the polyline branch below and add vertices, instead of creating new
                // annotations.
                if (SelectedAnnotation.HasPolylineBehavior)
                {
                    ShowUndoAnnotationBottomButtons(true, SelectedAnnotation);
                    SelectedAnnotation.SetState(AnnotationState.BeingDrawn);
                    SelectedAnnotationType = AnnotationType.Unknown;
                }
            }
            
            // Registered with the manager and drawn at once, so it is visible before the first
            // move.
            AnnotationManager.Add([SelectedAnnotation], Guid.Empty, true);
            AnnotationManager.Draw(SelectedAnnotation.Id, SelectedAnnotation.AnnotationManagerContextId);
            result.ModifiedAnnotations = [SelectedAnnotation];
            result.GiveBackTouchToView = true;
        }
        // Editing or moving an annotation
        else if (SelectedAnnotation is not null && SelectedAnnotation.IsSelected)
        {
            // Other annotations are unselected while the selected one keeps its state for the
            // checks below.
            UnselectAllAnnotations(true);
            
            // Computed before the handle lookup; used only in the final fallback.
            var touchBounds = SelectedAnnotation.TouchBoundsAt(point);
            
            var touchedPoint = SelectedAnnotation?.FindHandleAt(point);
            // Handle editing is refused for pencil and text annotations and while the bottom
            // buttons are shown.
            if (touchedPoint != null &&
                !SelectedAnnotation.HasPencilBehavior &&
                SelectedAnnotation.AnnotationType != AnnotationType.Text &&
                !ShowBottomButtons)
            {
                SelectedAnnotation.SetState(AnnotationState.BeingEdited);
                SelectedAnnotation.SetSelectedPoint(touchedPoint);
                result.ModifiedAnnotations = [SelectedAnnotation];
            }
            else if (SelectedAnnotation.HasPolylineBehavior &&
                     SelectedAnnotation.State == AnnotationState.BeingDrawn)
            {
                SelectedAnnotation.AddPoint(point, true);
                ShowUndoAnnotationBottomButtons(true, SelectedAnnotation);
                result.ModifiedAnnotations = [SelectedAnnotation];
            }
            else
            {
                // A touch inside the annotation keeps it selected. A touch outside unselects it,
                // but SelectedAnnotation still refers to it.
                if (touchBounds)
                {
                    SelectedAnnotation.SetState(AnnotationState.Selected);
                    result.ModifiedAnnotations = [SelectedAnnotation];
                    result.GiveBackTouchToView = true;
                }
                else
                {
                    SelectedAnnotation.SetState(AnnotationState.Unselected);
                    result.GiveBackTouchToView = true;
                }
            }
        }
        // Runs on every path, including when nothing was selected or created.
        CloseOtherViews();
        return result;
    }
    
    // Called when we get a single tap -> used to select annotations
    public TouchLayerResult HandleSingleTap(Point point, string context)
    {
        // Queried once here for the iOS-only arrow-with-text case.
        bool isIos = DeviceInfo.IsIos();
        TouchLayerResult result = new TouchLayerResult();
        
        // A text annotation still Initialized, or an arrow with text being drawn on iOS, is
        // finished by the tap: it becomes Selected, its text accessory is shown, and the method
        // returns before any hit search.
        if ((SelectedAnnotationType == AnnotationType.Text && SelectedAnnotation?.State == AnnotationState.Initialized) || 
            (isIos && SelectedAnnotationType == AnnotationType.ArrowWithText && SelectedAnnotation?.State == AnnotationState.BeingDrawn))
        {
            SelectedAnnotation.SetState(AnnotationState.Selected);
            _annotationService.ShowTextAccessory(SelectedAnnotation, null);
            result.ModifiedAnnotations = [SelectedAnnotation];
            UnselectAllAnnotationToolsExcept(AnnotationType.Unknown);
            return result;

        }

        // A first pass prefers an annotation whose handle is under the point; failing that, a
        // second pass takes one whose bounds contain it. Both passes consider only annotations
        // inside the given context's container.
        AnnotationViewModel annotationToSelect = AnnotationViewModels.FirstOrDefault(a =>
                                     AnnotationManager.IsAnnotationInsideContainer(a, context) &&
                                     // priorize annotation already selected by handle
                                     a.FindHandleAt(new Point(point.X, point.Y)) != null
                                 ) ??
                                 AnnotationViewModels.FirstOrDefault(a =>
                                     AnnotationManager.IsAnnotationInsideContainer(a, context) &&
                                     a.TouchBoundsAt(new Point(point.X, point.Y)));
       // Every annotation whose bounds contain the point is collected and returned as
       // TouchedAnnotations, so the view can handle overlaps.
       var other = AnnotationViewModels.Where(a =>
            AnnotationManager.IsAnnotationInsideContainer(a, context) && a.TouchBoundsAt(new Point(point.X, point.Y))).ToArray();
       // Every annotation is unselected before a new choice is made, whatever the outcome.
       UnselectAllAnnotations();
       result.TouchedAnnotations = other ;
        if (annotationToSelect != null &&  SelectedAnnotationType == AnnotationType.Unknown)
        {
            result.GiveBackTouchToView = true;
            
            // Selection happens only when at most one annotation's bounds contain the point; zero
            // covers a hit found by handle alone. With two or more, nothing is selected here.
            if (other.Length is 1 or 0)
            {
                SelectedAnnotation = annotationToSelect;
                SelectedAnnotation.SetState(AnnotationState.Selected);
                result.ModifiedAnnotations = new[]{annotationToSelect};
            }

        }
        else
        {
            // A miss, or a tap while a tool is active, unselects the current annotation but keeps
            // the reference.
            SelectedAnnotation?.SetState(AnnotationState.Unselected);
        }
        return result;
    }
    
    /// <summary>
    /// When exceptSelected is true, SelectedAnnotation is left out. Each remaining annotation
    /// changes state without its own redraw, and then the annotation service redraws the same set
    /// in one call.
    /// </summary>
    public void UnselectAllAnnotations(bool exceptSelected = false)
    {
        var other = exceptSelected ? AnnotationViewModels.Except([SelectedAnnotation]) : AnnotationViewModels;
        foreach (var annotation in other)
        {
            annotation.SetState(AnnotationState.Unselected, false);
        }
        _annotationService.RedrawAnnotations(other);
    }
    
    

    /// <summary>
    /// Set by CopyAnnotation to the selected annotation itself; PasteAnnotation builds a new view
    /// model from it.
    /// </summary>
    public AnnotationViewModel CopiedAnnotation { get; set; }
    public void CopyAnnotation()
    {
        CopiedAnnotation = SelectedAnnotation;
        UnselectAllAnnotations();
    }
    
    /// <summary>
    /// Registers with the annotation service only on first appearance; ViewClosed clears it.
    /// </summary>
    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        if (isFirstTime)
        {
            _annotationService.CurrentSimpleLayersViewModel = this;
        }
    }

    public override void ViewClosed()
    {
        base.ViewClosed();
        // Resets the manager for the last context used, passing true only when a context id was
        // ever recorded.
        AnnotationManager.Reset(_currentAnnotationManagerContextId, _currentAnnotationManagerContextId != null);
        _annotationService.CurrentSimpleLayersViewModel = null;
    }

    public ICommand PasteCommand
    {
        get
        {
            // Does nothing until something is copied; otherwise pastes at the centre of the copied
            // annotation's bounding box.
            return _pasteCommand ??= new MvxCommand(() =>
            {
                if (CopiedAnnotation is null) return;
                var point = CopiedAnnotation.BoundingBox.Center();
                PasteAnnotation(point);
            });
        }
    }
    public ICommand CopyCommand
    {
        get
        {
            return _copyCommand ??= new MvxCommand(CopyAnnotation);
        }
    }
    public ICommand DeleteCommand
    {
        get
        {
            return _deleteCommand ??= new MvxCommand(DeleteAnnotation);
        }
    }
    public void PasteAnnotation(Point longPressPoint, string annotationManagerContextId = null)
    {
        // Keeps the previous context when none is passed, as the paste command does.
        _currentAnnotationManagerContextId = annotationManagerContextId ?? _currentAnnotationManagerContextId;
        Size size = AnnotationManager.GetCanvasSize(_currentAnnotationManagerContextId);
                    
        // Unlike new annotations at hit-test, the document here takes the full canvas size.
        Document document = new Document()
        {
            Width = (int)size.Width ,
            Height = (int)size.Height ,
        };   
        var newAnnotation = new AnnotationViewModel(CopiedAnnotation, document, Guid.Empty);
        newAnnotation.AnnotationManagerContextId = _currentAnnotationManagerContextId;
        AnnotationManager.Add([newAnnotation], Guid.Empty, true);

        var previousPoint = CopiedAnnotation.TopLeftPoint;

        var boundingBox = CopiedAnnotation.BoundingBox;
        // The offset puts the copied top-left at the press point minus half the box. E.g. top-left
        // (100,50), box 40x20 and press (300,200) give an offset of (300-100-20, 200-50-10) =
        // (180,140).
        Point deltaToMove = new Point(((-previousPoint.X + longPressPoint.X) - (boundingBox.Width / 2)),
                                        ((-previousPoint.Y + longPressPoint.Y) - (boundingBox.Height / 2))
                                        );
        newAnnotation.Move(deltaToMove);
        newAnnotation.SetState(AnnotationState.Selected);
        AnnotationViewModels.Add(newAnnotation);
        // The previous selection is unselected so that only the pasted copy is selected.
        if (SelectedAnnotation != null)
        {
            SelectedAnnotation.SetState(AnnotationState.Unselected);
        }
        SelectedAnnotation = newAnnotation;
        AnnotationManager.Draw(newAnnotation.Id, _currentAnnotationManagerContextId);
        AnnotationManager.SetContainersAnimationState(false, _currentAnnotationManagerContextId);
    }
    /// <summary>
    /// Removes the annotation from the manager and from the local list, then clears the selection;
    /// does nothing when nothing is selected.
    /// </summary>
    public void DeleteAnnotation()
    {
      if (SelectedAnnotation != null)
        {
          AnnotationManager.Remove(new []{SelectedAnnotation}, Guid.Empty);
          AnnotationViewModels.Remove(SelectedAnnotation);
          SelectedAnnotation = null;
        }
    }
    
}
