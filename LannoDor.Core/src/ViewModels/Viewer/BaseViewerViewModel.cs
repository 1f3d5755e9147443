/*
 * Holds the annotation toolbar state shared by viewer screens and drives the shape, color and
 * line-style popovers plus the undo/confirm bottom buttons shown while an annotation is drawn.
 * Each tool has an AnnotationToolState property: picking a tool cycles its state through
 * SetCurrentAnnotationState, and UnselectAllAnnotationToolsExcept resets every other tool through
 * the overridable UnselectAnnotationCommand. Popover toggles flip an opened flag, then either show
 * the popover with serialized parameters or close it by its static context. Color and line style
 * branch on whether the instance is a SimpleLayersViewModel, which edits its selected annotation
 * directly; removal and saving branch on whether it is a DocumentViewerViewModel, which goes
 * through IAnnotationService. ShowUndoAnnotationBottomButtons stores the positive and negative
 * actions that the bottom-button commands later invoke.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Viewer
{
    /// <summary>
    /// Subclasses adjust behavior through the virtual gates and hooks below, such as
    /// CanToggleCommand, UnselectAnnotationCommand, KeepSelectionOnColorChange and the empty On...
    /// methods, and through the type checks inside the shared methods.
    /// </summary>
    public abstract class BaseViewerViewModel : BaseViewModel
    {
        protected readonly IAnnotationService _annotationService;
        protected readonly IAnalyticsService _analyticsService;
        
        /// <summary>
        /// Mirrors whether the shape popover is shown; the toggle flips it before choosing to show
        /// or close, so if it disagrees with the screen the next toggle does the opposite of what
        /// the user sees.
        /// </summary>
        private bool _selectShapeViewOpened;
        private bool _layersReady;
        private bool _isSidebarVisible;

        protected bool _useObservableForColor = true;
        
        protected BaseViewerViewModel(IAnnotationService annotationService, IAnalyticsService analyticsService)
        {
            _annotationService = annotationService;
            _analyticsService = analyticsService;
        }

        /// <summary>
        /// Anchor points for the popovers; each is serialized into the popover parameter when its
        /// toggle opens.
        /// </summary>
        public Point SelectShapeLocation { get; set; }
        public Point SelectStampLocation { get; set; }
        public Point SelectColorLocation { get; set; }
        public Point SelectMeasureColorLocation { get; set; }

        public bool SelectShapeViewOpened
        {
            get => _selectShapeViewOpened;
            set => SetProperty(ref _selectShapeViewOpened, value);
        }

        public virtual bool LayersReady
        {
            get => _layersReady;
            set => SetProperty(ref _layersReady, value);
        }
        
        public virtual bool IsSidebarVisible
        {
            get => _isSidebarVisible;
            set => SetProperty(ref _isSidebarVisible, value);
        }

        /// <summary>
        /// The per-tool state fields are protected so subclasses can pass them by ref to
        /// SetCurrentAnnotationState, which writes them without going through the setters.
        /// </summary>
        protected AnnotationToolState _cloudState;
        public AnnotationToolState CloudState
        {
            get => _cloudState;
            set => SetProperty(ref _cloudState, value);
        }

        protected AnnotationToolState _arrowWithTextState;
        public AnnotationToolState ArrowWithTextState
        {
            get => _arrowWithTextState;
            set => SetProperty(ref _arrowWithTextState, value);
        }

        protected AnnotationToolState _markerState;
        public AnnotationToolState MarkerState
        {
            get => _markerState;
            set => SetProperty(ref _markerState, value);
        }

        protected AnnotationToolState _highlighterState;
        public AnnotationToolState HighlighterState
        {
            get => _highlighterState;
            set => SetProperty(ref _highlighterState, value);
        }

        protected AnnotationToolState _textState;

        public AnnotationToolState TextState
        {
            get => _textState;
            set => SetProperty(ref _textState, value);
        }
        
        /// <summary>
        /// One state shared by every shape type (Rectangle, Ellipse, Arrow, Stamp and the rest);
        /// UnselectAnnotationCommand resets it for any of them.
        /// </summary>
        private AnnotationToolState _shapeState;

        public AnnotationToolState ShapeState
        {
            get => _shapeState;
            set
            {
                SetProperty(ref _shapeState, value);
                // AnnotationShapeAndState is computed, so every ShapeState write re-announces it,
                // even when SetProperty saw no change.
                RaisePropertyChanged(() => AnnotationShapeAndState);
            }
        }

        /// <summary>
        /// Builds a new object on each read, pairing the current shape with its state for bindings
        /// that need both together.
        /// </summary>
        public AnnotationShapeAndState AnnotationShapeAndState => new AnnotationShapeAndState
        {
            AnnotationType = SelectedShape,
            State = ShapeState
        };

        private AnnotationType _selectedShape;

        public AnnotationType SelectedShape
        {
            get => _selectedShape;
            set
            {
                var propChanged = SetProperty(ref _selectedShape, value);

                // SetProperty returns true only when the value differs: choosing a different shape
                // restarts its tool at Selected, while choosing the current shape again cycles the
                // state instead.
                if (propChanged)
                {
                    ShapeState = AnnotationToolState.Selected;

                    // Only a SimpleLayersViewModel mirrors the shape state into
                    // SelectedAnnotationState here; for other instances it is set only on the
                    // reselect path through SetCurrentAnnotationState.
                    if (this is SimpleLayersViewModel)
                    {
                        SelectedAnnotationState = ShapeState;
                    }
                }
                else
                {
                    // Raised even though the value is unchanged, so views bound to the picker
                    // still see the reselection.
                    RaisePropertyChanged(nameof(SelectedShape));

                    // Example: with Rectangle picked and ShapeState Selected, picking Rectangle
                    // again makes it Locked, a third pick Unselected, a fourth Selected again. The
                    // write goes straight to _shapeState, which is why AnnotationShapeAndState is
                    // raised by hand next.
                    SetCurrentAnnotationState(ref _shapeState, () => ShapeState);

                    RaisePropertyChanged(() => AnnotationShapeAndState);
                }
            }
        }
        
        private AnnotationType _selectedAnnotationType = AnnotationType.None;

        public AnnotationType SelectedAnnotationType
        {
            get => _selectedAnnotationType;
            set => SetProperty(ref _selectedAnnotationType, value);
        }
        
        private AnnotationToolState _selectedAnnotationState = AnnotationToolState.Unselected;

        public AnnotationToolState SelectedAnnotationState
        {
            get => _selectedAnnotationState;
            set => SetProperty(ref _selectedAnnotationState, value);
        }
        
        private Color _selectedColor;
        public Color SelectedColor
        {
            get => _selectedColor;
            set => SetProperty(ref _selectedColor, value);
        }

        /// <summary>
        /// Gate for every toolbar toggle; the base always allows it, and an override can disable
        /// all popover toggles at once.
        /// </summary>
        protected virtual bool CanToggleCommand()
        {
            return true;
        }

        /// <summary>
        /// Extra gate applied only to the two color toggles.
        /// </summary>
        protected virtual bool CanToggleSelectColorCommand()
        {
            return true;
        }

        /// <summary>
        /// Commands are created once on first read and cached, so bindings and
        /// RaiseCanExecuteChanged calls refer to the same instance.
        /// </summary>
        private IMvxCommand _toggleSelectShape;

        public IMvxCommand ToggleSelectShape =>
            _toggleSelectShape ?? (_toggleSelectShape = new MvxCommand<object>(originatingView =>
                {
                    _analyticsService.TrackEvent("annotation_shape_tool_clicked");
                    // The flag is flipped first and its new value picks the branch: true shows the
                    // popover, false closes it.
                    SelectShapeViewOpened = !SelectShapeViewOpened;

                    if (SelectShapeViewOpened)
                    {
                        // Opening the shape popover closes the line-style popover; the color
                        // popover is left to CloseOtherViews.
                        CloseSelectLineStyleView();

                        // Shape, state and anchor are serialized so the popover receives them as
                        // plain values in an anonymous object.
                        var parameter = new { currentShape = SelectedShape.Serialize(), currentState = ShapeState.Serialize(), location = SelectShapeLocation.Serialize() };

                        this.ShowPopoverViewModel<SelectShapeViewModel>(originatingView, parameter, SelectShapeViewModel.StaticContext);
                    }
                    else
                    {
                        // Popovers are closed by their StaticContext key rather than by instance.
                        Close(SelectShapeViewModel.StaticContext);
                    }
                },
                _ => CanToggleCommand()));

        private bool _selectColorViewOpened;

        public bool SelectColorViewOpened
        {
            get => _selectColorViewOpened;
            set => SetProperty(ref _selectColorViewOpened, value);
        }

        private IMvxCommand _toggleSelectColor;

        public IMvxCommand ToggleSelectColor => _toggleSelectColor ?? (_toggleSelectColor = new MvxCommand<object>(
            originatingView =>
            {
                // Only this color toggle records an analytics event; ToggleMeasureSelectColor
                // shares the popover logic without it.
                _analyticsService.TrackEvent("annotation_color_tool_clicked");
                ShowHideSelectColor(originatingView, SelectColorLocation.Serialize());
            },
            _ => CanToggleCommand() && CanToggleSelectColorCommand()));

        private IMvxCommand _toggleMeasureSelectColor;

        public IMvxCommand ToggleMeasureSelectColor => _toggleMeasureSelectColor ?? (_toggleMeasureSelectColor = new MvxCommand<object>(
            originatingView => ShowHideSelectColor(originatingView, SelectMeasureColorLocation.Serialize()),
            _ => CanToggleCommand() && CanToggleSelectColorCommand()));

        /// <summary>
        /// Shared by both color toggles, which differ only in the anchor passed as location, so one
        /// popover opens at the general or the measure position.
        /// </summary>
        private void ShowHideSelectColor(object originatingView, string location)
        {
            SelectColorViewOpened = !SelectColorViewOpened;

            if (SelectColorViewOpened)
            {
                CloseSelectLineStyleView();
                this.ShowPopoverViewModel<SelectAnnotationColorViewModel>(originatingView, new { location }, SelectAnnotationColorViewModel.StaticContext);
            }
            else
            {
                Close(SelectAnnotationColorViewModel.StaticContext);
            }
        }

        private LineStyle _currentLineStyle = default(LineStyle);
        public LineStyle CurrentLineStyle
        {
            get => _currentLineStyle;
            set => SetProperty(ref _currentLineStyle, value);
        }

        private bool _isLineStyleButtonVisible;
        public bool IsLineStyleButtonVisible
        {
            get => _isLineStyleButtonVisible;
            set
            {
                // The line-style command's CanExecute reads this flag, so a change must notify it;
                // an unchanged value skips the notification.
                if (SetProperty(ref _isLineStyleButtonVisible, value))
                {
                    ToggleSelectLineStyle.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _selectLineStyleViewOpened;
        public bool SelectLineStyleViewOpened
        {
            get => _selectLineStyleViewOpened;
            set => SetProperty(ref _selectLineStyleViewOpened, value);
        }

        private IMvxCommand _toggleSelectLineStyle;
        public IMvxCommand ToggleSelectLineStyle => _toggleSelectLineStyle ?? (_toggleSelectLineStyle = new MvxCommand<object>(
            originatingView =>
            {
                SelectLineStyleViewOpened = !SelectLineStyleViewOpened;

                if (SelectLineStyleViewOpened)
                {
                    // Opening line styles closes the color popover directly by clearing its flag
                    // and closing its context, while the shape popover is closed through its own
                    // command so its flag and Close stay paired.
                    if (SelectColorViewOpened)
                    {
                        SelectColorViewOpened = false;

                        Close(SelectAnnotationColorViewModel.StaticContext);
                    }
                    if (SelectShapeViewOpened)
                    {
                        ToggleSelectShape.ExecuteIfPossible();
                    }
                    
                    this.ShowPopoverViewModel<SelectLineStyleViewModel>(originatingView, null, SelectLineStyleViewModel.StaticContext);
                }
                else
                {
                    Close(SelectLineStyleViewModel.StaticContext);
                }
            },
            _ => SelectLineStyleViewOpened || IsLineStyleButtonVisible && CanToggleCommand()));

        /// <summary>
        /// Routes through the toggle command so the flag is cleared and the popover closed
        /// together; does nothing when the popover is already closed.
        /// </summary>
        private void CloseSelectLineStyleView()
        {
            if (SelectLineStyleViewOpened)
            {
                ToggleSelectLineStyle.ExecuteIfPossible();
            }
        }

        /// <summary>
        /// Clears the flag without calling Close, so the next toggle opens the popover instead of
        /// trying to close it; the shape and color variants below do the same.
        /// </summary>
        public void SetSelectLineStyleViewHidden()
        {
            SelectLineStyleViewOpened = false;
        }

        /// <summary>
        /// Awaits the feature flag and shows or hides the line-style button; through the setter, a
        /// change also refreshes ToggleSelectLineStyle's CanExecute.
        /// </summary>
        public async Task LoadLineStyleFeature(IFeatureService featureService)
        {
            IsLineStyleButtonVisible = await featureService.IsFeatureEnabled(FeatureFlags.MarkupLineStyles);
        }

        /// <summary>
        /// Stores the style as current, then applies it: a SimpleLayersViewModel also updates its
        /// selected annotation when that annotation takes line styles, and any other instance hands
        /// the style to the annotation service.
        /// </summary>
        public void SetSelectedLineStyle(LineStyle lineStyle)
        {
            CurrentLineStyle = lineStyle;

            if (this is SimpleLayersViewModel simpleLayersVm)
            {
                simpleLayersVm.SelectedLineStyle = lineStyle;

                // Comparing with true treats a null selected annotation as not taking a line
                // style, so the assignment below never reaches a null annotation.
                if (simpleLayersVm.SelectedAnnotation?.TakesLineStyle == true)
                {
                    simpleLayersVm.SelectedAnnotation.LineStyle = lineStyle;
                }
            }
            else
            {
                _annotationService.SetSelectedLineStyle(lineStyle);
            }
        }

        public void SetSelectShapeViewHidden()
        {
            SelectShapeViewOpened = false;
        }

        public void SetSelectColorViewHidden()
        {
            SelectColorViewOpened = false;
        }

        private int _width;

        public int Width
        {
            get => _width;
            set => SetProperty(ref _width, value);
        }

        private int _height;

        public int Height
        {
            get => _height;
            set => SetProperty(ref _height, value);
        }

        /// <summary>
        /// The RemoveAnnotation branch that doesn't use the annotation service also takes removed
        /// annotations out of this list.
        /// </summary>
        private ObservableList<AnnotationViewModel> _annotationViewModels = new ObservableList<AnnotationViewModel>();

        public ObservableList<AnnotationViewModel> AnnotationViewModels
        {
            get => _annotationViewModels;
            set => SetProperty(ref _annotationViewModels, value);
        }

        protected DocumentItemViewModel _documentItemViewModel;

        public virtual DocumentItemViewModel DocumentItemViewModel
        {
            get => _documentItemViewModel;
            set => SetProperty(ref _documentItemViewModel, value);
        }
        
        private IMvxCommand _unselectAnnotation;
        /// <summary>
        /// Executing this with a tool type forwards to UnselectAnnotationCommand, which subclasses
        /// can override.
        /// </summary>
        public virtual IMvxCommand UnselectAnnotation => _unselectAnnotation ?? (_unselectAnnotation = new MvxCommand<AnnotationType>(
            annotationType => UnselectAnnotationCommand(annotationType)));

        /// <summary>
        /// Cycles a tool's state: Unselected goes to Selected, or to Locked when skipSelected is
        /// set; Selected goes to Locked, or to Unselected when skipLocked is set; Locked returns to
        /// Unselected. The ref field is written directly, so the property change is raised through
        /// selectedProperty, and SelectedAnnotationState takes the new state.
        /// </summary>
        protected void SetCurrentAnnotationState(ref AnnotationToolState value, System.Linq.Expressions.Expression<Func<object>> selectedProperty, bool skipSelected = false, bool skipLocked = false)
        {
            if (value == AnnotationToolState.Unselected && skipSelected == false)
            {
                value = AnnotationToolState.Selected;
            }
            else if (value == AnnotationToolState.Unselected && skipSelected)
            {
                value = AnnotationToolState.Locked;
            }
            else if (value == AnnotationToolState.Selected && skipLocked == false)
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

            SelectedAnnotationState = value;

            RaisePropertyChanged(selectedProperty);
        }

        public virtual void CloseOtherViews()
        {
            // Close open views when new one is toggled
            if (SelectColorViewOpened)
            {
                // Each open popover is closed through its own toggle, so its opened flag flips
                // back to false along with the Close call.
                ToggleSelectColor.ExecuteIfPossible();
            }
            if (SelectShapeViewOpened)
            {
                ToggleSelectShape.ExecuteIfPossible();
            }
            
            CloseSelectLineStyleView();
        }

        /// <summary>
        /// Resets every tool except the given one by sending each type through UnselectAnnotation,
        /// then records the kept type and hides the bottom buttons for the selected or focused
        /// annotation. Passing None resets everything.
        /// </summary>
        public virtual void UnselectAllAnnotationToolsExcept(AnnotationType except = AnnotationType.None)
        {
            if (except != AnnotationType.Cloud) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Cloud);
            // The base UnselectAnnotationCommand has no branch for DistancePolyline,
            // VolumeEstimation or the measure types further down, so those calls change state only
            // when that method is overridden.
            if (except != AnnotationType.DistancePolyline) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.DistancePolyline);
            if (except != AnnotationType.VolumeEstimation) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.VolumeEstimation);
            if (except != AnnotationType.ArrowWithText) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.ArrowWithText);
            if (except != AnnotationType.Marker) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Marker);
            if (except != AnnotationType.Highlighter) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Highlighter);
            if (except != AnnotationType.Text) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Text);
            // All eight shape types share ShapeState, so when the kept type is any one of them no
            // shape type is reset, which would otherwise clear the kept tool's state too. Example:
            // except = Ellipse gives includeShape true, so Rectangle, Arrow and the rest are
            // skipped and ShapeState keeps its value.
            var includeShape = except == AnnotationType.Rectangle ||
                                  except == AnnotationType.Ellipse ||
                                  except == AnnotationType.DoubleArrow ||
                                  except == AnnotationType.Line ||
                                  except == AnnotationType.Polyline ||
                                  except == AnnotationType.Polygon ||
                                  except == AnnotationType.Arrow ||
                                  except == AnnotationType.Stamp;

            if (AnnotationType.Rectangle != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Rectangle);
            if (AnnotationType.Arrow != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Arrow);
            if (AnnotationType.Ellipse != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Ellipse);
            if (AnnotationType.DoubleArrow != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.DoubleArrow);
            if (AnnotationType.Polygon != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Polygon);
            if (AnnotationType.Polyline != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Polyline);
            if (AnnotationType.Line != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Line);
            if (AnnotationType.Stamp != except && !includeShape) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Stamp);
            if (AnnotationType.Distance != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Distance);
            if (AnnotationType.Measure != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Measure);
            if (AnnotationType.AreaOrVolume != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.AreaOrVolume);
            if (AnnotationType.Slope != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Slope);
            if (AnnotationType.Elevation != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.Elevation);
            if (AnnotationType.ConstructionElevation != except) (UnselectAnnotation as ICommand)?.Execute(AnnotationType.ConstructionElevation);

            // Hide select shape view
            if (SelectShapeViewOpened && !includeShape)
            {
                // Runs only when a non-shape tool or None is kept, so a chosen shape tool keeps
                // its popover open. The closing branch doesn't use the originating view, so none
                // is passed.
                ToggleSelectShape.Execute();
            }

            // Set after the resets, so the selected type names only the tool that was kept, or
            // None.
            SelectedAnnotationType = except;

            // With isVisible false this hides the bottom buttons if shown and puts that annotation
            // back to Unselected; when they are already hidden it returns early after
            // OnDrawnPointsChanged.
            ShowUndoAnnotationBottomButtons(false, this is SimpleLayersViewModel simpleLayersVM ? simpleLayersVM.SelectedAnnotation : _annotationService.FocusedAnnotation);
        }

        /// <summary>
        /// The base refreshes only the shape toggle; virtual so subclasses can refresh more
        /// commands.
        /// </summary>
        protected virtual void RaiseMeasureToolsCanExecuteChanged()
        {
            ToggleSelectShape.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Refreshes CanExecute on the color and line-style toggles; called after the bottom
        /// buttons finish or undo an annotation.
        /// </summary>
        protected virtual void RaiseColorSelectionCanExecuteChanged()
        {
            ToggleSelectColor.RaiseCanExecuteChanged();
            ToggleMeasureSelectColor.RaiseCanExecuteChanged();
            ToggleSelectLineStyle.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Maps a tool type to its state property and sets it Unselected through the setter, so
        /// bindings are notified; types with no branch are ignored.
        /// </summary>
        protected virtual void UnselectAnnotationCommand(AnnotationType annotationType)
        {
            if (annotationType == AnnotationType.Cloud) CloudState = AnnotationToolState.Unselected;
            if (annotationType == AnnotationType.Highlighter) HighlighterState = AnnotationToolState.Unselected;
            if (annotationType == AnnotationType.ArrowWithText) ArrowWithTextState = AnnotationToolState.Unselected;
            if (annotationType == AnnotationType.Marker) MarkerState = AnnotationToolState.Unselected;
            if (annotationType == AnnotationType.Text) TextState = AnnotationToolState.Unselected;

            if (annotationType == AnnotationType.Rectangle ||
                annotationType == AnnotationType.Arrow ||
                annotationType == AnnotationType.Ellipse ||
                annotationType == AnnotationType.DoubleArrow ||
                annotationType == AnnotationType.Polyline ||
                annotationType == AnnotationType.Stamp ||
                annotationType == AnnotationType.Polygon ||
                annotationType == AnnotationType.Line)
                ShapeState = AnnotationToolState.Unselected;
        }

        /// <summary>
        /// Same split as SetSelectedLineStyle, but the color goes to any selected annotation with
        /// no type check; otherwise the service stores the color and recolors its selected
        /// annotations, passing KeepSelectionOnColorChange along.
        /// </summary>
        public void SetSelectedColor(Color color)
        {
            if (this is SimpleLayersViewModel simpleLayersVM)
            {
                simpleLayersVM.SelectedColor = color;
                
                if (simpleLayersVM.SelectedAnnotation != null)
                {
                    simpleLayersVM.SelectedAnnotation.Color = color;
                }
            }
            else
            {
                _annotationService.SetSelectedColor(color);
                _annotationService.UpdateSelectedAnnotationsColor(color, KeepSelectionOnColorChange);
            }
        }

        /// <summary>
        /// Passed to the annotation service with each recolor; false in the base.
        /// </summary>
        protected virtual bool KeepSelectionOnColorChange => false;

        /// <summary>
        /// Shows or hides the undo and confirm buttons for an annotation being drawn and stores the
        /// two actions the bottom-button commands run.
        /// </summary>
        public void ShowUndoAnnotationBottomButtons(bool isVisible, AnnotationViewModel annotation)
        {
            // Runs on every call, including the early return below.
            OnDrawnPointsChanged();
            
            // Returns when visibility wouldn't change, or when showing for an annotation whose
            // CanBeModified is false; a null annotation passes the second test because null ==
            // false is false.
            if (ShowBottomButtons == isVisible || (isVisible && annotation?.CanBeModified == false))
            {
                return;
            }

            BottomButtonNegativeText = Localize("undo");
            BottomButtonPositiveText = Localize("ok");
            
            DrawnAnnotation = annotation;
            // Point counts come from the first stroke only; a missing annotation, stroke list or
            // stroke counts as zero points.
            var points = annotation?.Strokes?.FirstOrDefault()?.Points ?? new Point[] { };
            var willDeleteOnPositive = points.Length == 1;

            _positiveBottomButtonAction = () =>
            {
                // Points are read again at click time because undo can remove points after the
                // buttons are shown. Example: shown with two points, one undone, then confirm sees
                // one point and removes the annotation.
                points = annotation?.Strokes?.FirstOrDefault()?.Points ?? new Point[] { };
                willDeleteOnPositive = points.Length < 2;
                ShowBottomButtons = false;

                if (annotation is not null)
                {
                    if (willDeleteOnPositive)
                    {
                        RemoveAnnotation(annotation);
                    }
                    else
                    {
                        annotation.SetState(AnnotationState.Unselected, true);

                        // Only DocumentViewerViewModel saves through the service. The save runs
                        // fire-and-forget, so the handler never waits for it.
                        if (this is DocumentViewerViewModel)
                        {
                            _annotationService.AddOrUpdate(annotation.ToAnnotation()).FireAndForget();
                        }
                    }
                }

                if (annotation?.AnnotationType != AnnotationType.Measure)
                {
                    // After adding/editing annotation deselect tool, so it is not visible anymore
                    UnselectAllAnnotationToolsExcept(AnnotationType.None);
                }
                
                // Refreshes the color and line-style toggles once the annotation is finished or
                // removed.
                RaiseColorSelectionCanExecuteChanged();
            };

            // With no points there is nothing to confirm: dropping the positive action makes
            // IsPositiveBottomButtonVisible false, and the negative button reads delete instead of
            // undo.
            if (points.Length == 0)
            {
                _positiveBottomButtonAction = null;
                BottomButtonNegativeText = Localize("delete");
            }
            
            // Undoes the last point while more than one remains; with one or none left it removes
            // the annotation.
            _negativeBottomButtonAction = () =>
            {
                if (annotation != null)
                {
                     points = annotation?.Strokes?.FirstOrDefault()?.Points ?? new Point[] { };

                    if (points.Length > 1)
                    {
                        annotation.CanBeModified = true;
                        annotation?.UndoPoint();

                        points = annotation?.Strokes?.FirstOrDefault()?.Points ?? new Point[] { };
                        // The buttons are already shown, so this call returns at its first check
                        // after OnDrawnPointsChanged; the stored actions stay and read the points
                        // afresh when next run.
                        ShowUndoAnnotationBottomButtons(true, this is SimpleLayersViewModel vm ? vm.SelectedAnnotation : _annotationService.FocusedAnnotation);
                    }
                    else
                    {
                        ShowBottomButtons = false;
                        RemoveAnnotation(annotation);
                        if (annotation?.AnnotationType != AnnotationType.Measure)
                        {
                            // When deleting annotation deselect tool, so it is not visible anymore
                            UnselectAllAnnotationToolsExcept(AnnotationType.None);
                        }
                    }
                    
                    if (this is DocumentViewerViewModel)
                    {
                        // Removing points or annotations can change measure groupings, so the
                        // groups are recomputed.
                        _annotationService.UpdateMeasureGroups();
                    }
                    RaiseColorSelectionCanExecuteChanged();
                }
            };
            
            // The actions are assigned before this so the visibility properties raised by the
            // setter already reflect them.
            ShowBottomButtons = isVisible;
            // Hiding also returns the annotation to Unselected.
            if (!isVisible && annotation != null)
            {
                annotation.SetState(AnnotationState.Unselected, true);
            }
        }

        /// <summary>
        /// A DocumentViewerViewModel removes through the annotation service; any other instance
        /// resolves IAnnotationManager from the container on each call, removes the annotation
        /// there with Guid.Empty and drops it from AnnotationViewModels. Either way every tool is
        /// unselected afterwards.
        /// </summary>
        private void RemoveAnnotation(AnnotationViewModel annotation)
        {
            if (this is DocumentViewerViewModel)
            {
                _annotationService.RemoveAnnotation(annotation);
            }
            else
            {
                var pointModelAnnotationManager = Mvx.IoCProvider.Resolve<IAnnotationManager>();
                
                pointModelAnnotationManager.Remove(new[] { annotation }, Guid.Empty);

                AnnotationViewModels.Remove(annotation);
                annotation = null;
            }

            UnselectAllAnnotationToolsExcept(AnnotationType.None);
        }

        private string _bottomButtonPositiveText;
        public string BottomButtonPositiveText
        {
            get
            {
                return _bottomButtonPositiveText;
            }
            set
            {
                SetProperty(ref _bottomButtonPositiveText, value);
            }
        }

        private string _bottomButtonNegativeText;
        public string BottomButtonNegativeText
        {
            get
            {
                return _bottomButtonNegativeText;
            }
            set
            {
                SetProperty(ref _bottomButtonNegativeText, value);
            }
        }

        private bool _showBottomButtons;
        public bool ShowBottomButtons
        {
            get
            {
                return _showBottomButtons;
            }
            set
            {
                SetProperty(ref _showBottomButtons, value);
                
                // Raised on every set, since these visibility values depend on the action fields
                // and not on this flag alone.
                RaisePropertyChanged(() => IsPositiveBottomButtonVisible);
                RaisePropertyChanged(() => IsNegativeBottomButtonVisible);
                RaisePropertyChanged(() => ShowNegativeBottomButton);

                // Showing re-announces both texts; hiding writes the done and undo defaults
                // straight into the fields without notification, so those defaults reach the view
                // the next time the buttons are shown.
                if (value)
                {
                    RaisePropertyChanged(() => BottomButtonPositiveText);
                    RaisePropertyChanged(() => BottomButtonNegativeText);
                }
                else
                {
                    _bottomButtonPositiveText = GetDefaultBottomButtonPositiveText();
                    _bottomButtonNegativeText = GetDefaultBottomButtonNegativeText();
                }
                
                // Hook for subclasses, called after every set, changed or not.
                OnShowBottomButtonsChanged();
            }
        }

        /// <summary>
        /// A button is visible only while its action is set; ShowUndoAnnotationBottomButtons drops
        /// the positive action for an annotation with no points.
        /// </summary>
        public bool IsPositiveBottomButtonVisible => _positiveBottomButtonAction != null;

        public bool IsNegativeBottomButtonVisible => _negativeBottomButtonAction != null;

        /// <summary>
        /// Virtual so subclasses can hide the negative button even while its action exists.
        /// </summary>
        public virtual bool ShowNegativeBottomButton => IsNegativeBottomButtonVisible;

        /// <summary>
        /// Set whenever ShowUndoAnnotationBottomButtons gets past its early return, including when
        /// hiding, and not cleared anywhere else.
        /// </summary>
        protected AnnotationViewModel DrawnAnnotation { get; private set; }

        private string GetDefaultBottomButtonPositiveText() => Localize("done");
        
        private string GetDefaultBottomButtonNegativeText() => Localize("undo");

        private ICommand _positiveBottomButtonCommand;
        /// <summary>
        /// The command invokes whichever action is stored when it runs, so re-showing the buttons
        /// swaps behavior without a new command.
        /// </summary>
        public ICommand PositiveBottomButtonCommand => _positiveBottomButtonCommand ?? (_positiveBottomButtonCommand = new MvxCommand(() => { _positiveBottomButtonAction(); }));

        private ICommand _negativeBottomButtonCommand;
        public ICommand NegativeBottomButtonCommand => _negativeBottomButtonCommand ?? (_negativeBottomButtonCommand = new MvxCommand(() => { _negativeBottomButtonAction(); }));

        private Action _positiveBottomButtonAction;
        private Action _negativeBottomButtonAction;

        protected virtual void RaiseAnnotationToolsCanExecuteChanged()
        {
        }

        protected virtual void OnShowBottomButtonsChanged()
        {
        }

        /// <summary>
        /// Called at the start of every ShowUndoAnnotationBottomButtons call, including the one
        /// made after an undo.
        /// </summary>
        protected virtual void OnDrawnPointsChanged()
        {
        }
    }
}
