/*
 * Lets the user pick an annotation shape for a BaseViewerViewModel and keeps a tool state for each
 * shape: unselected, selected or locked. Prepare restores the state of the current shape from
 * navigation parameters. ShapeSelected advances the chosen shape's state, resets the other shapes
 * to unselected and pushes the result to the caller. Except on a SimpleLayersViewModel, it then
 * asks the annotation service to add an annotation of that shape. CallingViewModel must be set
 * before ShapeSelected runs or the view disappears, because both use it without a null check.
 */
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Viewer;

public class SelectShapeViewModel : BaseViewModel, IHasCallingViewModel<BaseViewerViewModel>
{
    public static string StaticContext = "SelectShapeViewModel";

    private readonly IAnnotationService _annotationService;
    private ICommand _shapeSelected;

    /// <summary>
    /// There is one state per shape, each exposed through a property below. They are separate
    /// fields so SetCurrentAnnotationState can take the chosen one by reference.
    /// </summary>
    private AnnotationToolState _squareState;
    private AnnotationToolState _circleState;
    private AnnotationToolState _checkmarkState;
    private AnnotationToolState _crossState;
    private AnnotationToolState _lineState;
    private AnnotationToolState _polygonState;
    private AnnotationToolState _freeCloudState;
    private AnnotationToolState _polyLineState;

    public override string Context => StaticContext;

    public Point Location { get; set; }

    public SelectShapeViewModel(IAnnotationService annotationService)
    {
        _annotationService = annotationService;
    }

    public override void ViewDisappearing()
    {
        base.ViewDisappearing();
        // Tells the caller the picker is hidden whenever this view disappears.
        CallingViewModel.SetSelectShapeViewHidden();
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Each value arrives as a serialized string under its key and is deserialized into its
        // type.
        var shape = parameter.Get("currentShape", (string shape) => shape.Deserialize<AnnotationType>());
        var state = parameter.Get("currentState", (string state) => state.Deserialize<AnnotationToolState>());
        Location = parameter.Get("location", (string location) => location.Deserialize<LannoDor.Client.Entities.Annotations.Point>());

        // Only the current shape's state is restored. A shape outside the eight listed leaves
        // every state at its default.
        if (shape == AnnotationType.Line)
            LineState = state;
        else if (shape == AnnotationType.X)
            CrossState = state;
        else if (shape == AnnotationType.Tick)
            CheckmarkState = state;
        else if (shape == AnnotationType.Oval)
            CircleState = state;
        else if (shape == AnnotationType.Rectangle)
            SquareState = state;
        else if (shape == AnnotationType.Polygon)
            PolygonState = state;
        else if (shape == AnnotationType.FreeCloud)
            FreeCloudState = state;
        else if (shape == AnnotationType.PolyLine)
            PolyLineState = state;
    }

    public AnnotationToolState SquareState
    {
        set => SetProperty(ref _squareState, value);
        get => _squareState;
    }

    public AnnotationToolState CircleState
    {
        set => SetProperty(ref _circleState, value);
        get => _circleState;
    }

    public AnnotationToolState CheckmarkState
    {
        set => SetProperty(ref _checkmarkState, value);
        get => _checkmarkState;
    }

    public AnnotationToolState CrossState
    {
        set => SetProperty(ref _crossState, value);
        get => _crossState;
    }

    public AnnotationToolState LineState
    {
        set => SetProperty(ref _lineState, value);
        get => _lineState;
    }

    public AnnotationToolState PolygonState
    {
        set => SetProperty(ref _polygonState, value);
        get => _polygonState;
    }

    public AnnotationToolState FreeCloudState
    {
        set => SetProperty(ref _freeCloudState, value);
        get => _freeCloudState;
    }

    public AnnotationToolState PolyLineState
    {
        set => SetProperty(ref _polyLineState, value);
        get => _polyLineState;
    }


    public ICommand ShapeSelected => _shapeSelected ?? (_shapeSelected = new MvxCommand<AnnotationType>(shape =>
        {
            CallingViewModel.SelectedShape = shape;

            // Only the chosen shape advances its state. Polygon, FreeCloud and PolyLine pass
            // skipLocked, so they toggle between unselected and selected and never lock. The
            // others cycle from unselected to selected to locked.
            if (shape == AnnotationType.Line)
                SetCurrentAnnotationState(ref _lineState, () => LineState);
            else if (shape == AnnotationType.X)
                SetCurrentAnnotationState(ref _crossState, () => CrossState);
            else if (shape == AnnotationType.Tick)
                SetCurrentAnnotationState(ref _checkmarkState, () => CheckmarkState);
            else if (shape == AnnotationType.Oval)
                SetCurrentAnnotationState(ref _circleState, () => CircleState);
            else if (shape == AnnotationType.Rectangle)
                SetCurrentAnnotationState(ref _squareState, () => SquareState);
            else if (shape == AnnotationType.Polygon)
                SetCurrentAnnotationState(ref _polygonState, () => PolygonState, skipSelected: false, skipLocked: true);
            else if (shape == AnnotationType.FreeCloud)
                SetCurrentAnnotationState(ref _freeCloudState, () => FreeCloudState, skipSelected: false, skipLocked: true);
            else if (shape == AnnotationType.PolyLine)
                SetCurrentAnnotationState(ref _polyLineState, () => PolyLineState, skipSelected: false, skipLocked: true);

            // Writing the chosen shape's state back to itself changes nothing. Only the other
            // shapes are forced to unselected, and those not already unselected raise change
            // notifications.
            CrossState = shape == AnnotationType.X ? CrossState : AnnotationToolState.Unselected;
            CheckmarkState = shape == AnnotationType.Tick ? CheckmarkState : AnnotationToolState.Unselected;
            CircleState = shape == AnnotationType.Oval ? CircleState : AnnotationToolState.Unselected;
            SquareState = shape == AnnotationType.Rectangle ? SquareState : AnnotationToolState.Unselected;
            LineState = shape == AnnotationType.Line ? LineState : AnnotationToolState.Unselected;
            PolygonState = shape == AnnotationType.Polygon ? PolygonState : AnnotationToolState.Unselected;
            FreeCloudState = shape == AnnotationType.FreeCloud ? FreeCloudState : AnnotationToolState.Unselected;
            PolyLineState = shape == AnnotationType.PolyLine ? PolyLineState : AnnotationToolState.Unselected;

            CallingViewModel.UnselectAllAnnotationToolsExcept(shape);
            CallingViewModel.SelectedAnnotationType = shape;
            CallingViewModel.ToggleSelectShape.Execute();

            // A SimpleLayersViewModel caller only records the selection, and no annotation is
            // added for it.
            if (CallingViewModel is SimpleLayersViewModel)
                return;

            // For any of the eight shapes, ShapeState was just set by SetCurrentAnnotationState,
            // so the new annotation gets the state that shape reached.
            _annotationService.AddAnnotation(shape, CallingViewModel.ShapeState);
        }));

    public BaseViewerViewModel CallingViewModel { get; set; }

    /// <summary>
    /// Advances a state by reference and copies it to CallingViewModel.ShapeState. Without flags,
    /// Unselected goes to Selected, Selected to Locked, and Locked back to Unselected. skipSelected
    /// sends Unselected straight to Locked, and skipLocked sends Selected back to Unselected; for
    /// example, a polygon at Selected becomes Unselected. Because the backing field is written
    /// directly, no setter notification fires, so the property given by selectedProperty is raised
    /// explicitly afterwards.
    /// </summary>
    private void SetCurrentAnnotationState(ref AnnotationToolState value, System.Linq.Expressions.Expression<System.Func<object>> selectedProperty,
        bool skipSelected = false, bool skipLocked = false)
    {
        if (value == AnnotationToolState.Unselected && !skipSelected)
        {
            value = AnnotationToolState.Selected;
        }
        else if (value == AnnotationToolState.Unselected && skipSelected)
        {
            value = AnnotationToolState.Locked;
        }
        else if (value == AnnotationToolState.Selected && !skipLocked)
        {
            value = AnnotationToolState.Locked;
        }
        else if (value == AnnotationToolState.Selected && skipLocked)
        {
            value = AnnotationToolState.Unselected;
        }
        else if (value == AnnotationToolState.Locked)
        {
            value = AnnotationToolState.Unselected;
        }

        CallingViewModel.ShapeState = value;
        RaisePropertyChanged(selectedProperty);
    }
}
