/*
 * Tool commands of the document viewer: lazily created commands that switch annotation tools, the
 * measure and count modes, and the smart link, layer, count and stamp popovers. A typical tool
 * command tracks an analytics event, flips a state flag, and deselects the other tools with
 * UnselectAllAnnotationToolsExcept. It then tells _annotationService which annotation type to add
 * with which tool state, and mode changes end with _annotationManager.RedrawAll("Main"). Popover
 * toggles keep an opened flag per popover, open or close it by its static context, and close
 * conflicting popovers first. Can-execute checks read IsAnnotationToolsEnabled, LayersReady,
 * IsCountMode, HyperlinkState and InCreateSmartLinkMode, and RaiseAnnotationToolsCanExecuteChanged
 * re-evaluates the commands.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel
{
    /// Called when a workflow type is selected from the pin bottom sheet.
    /// Delegates to the appropriate existing toggle command.
    public void HandlePinMenuSelection(PinMenuItem item)
    {
        if (item.IsIssue)
        {
            // Reset pin selection state
            SelectedWorkflowTypeId = Guid.Empty;
            SelectedWorkflowTypeName = null;
            SelectedWorkflowTypeIconName = null;
            ToggleIssue.Execute();
        }
        else
        {
            // Toggle pin tool: activate or toggle off if same type clicked again
            var wasAlreadySelected = SelectedWorkflowTypeId == item.Id;
            // wasAlreadySelected must be computed before the previous id is overwritten here.
            SelectedWorkflowTypeId = item.Id;
            SelectedWorkflowTypeName = item.Name;
            SelectedWorkflowTypeIconName = item.IconName;

            // Picking the same type while the tool is on turns the tool off; any other case turns
            // it on. Example: with the tool Selected on type A, picking A gives Unselected, and
            // picking B gives Selected with type B, so switching type never turns the tool off.
            // With the tool Unselected, picking A again gives Selected.
            WorkflowPinToolState = WorkflowPinToolState != AnnotationToolState.Unselected && wasAlreadySelected
                ? AnnotationToolState.Unselected
                : AnnotationToolState.Selected;

            // Other tools are deselected before the service receives the pin state, so only the
            // workflow pin tool stays active.
            UnselectAllAnnotationToolsExcept(AnnotationType.WorkflowPin);
            _annotationService.AddAnnotation(AnnotationType.WorkflowPin, WorkflowPinToolState);

            RaisePropertyChanged(nameof(SelectedWorkflowTypeIconName));

            // The event is tracked only for workflow types, not for the issue entry.
            _analyticsService.TrackEvent("workflow_pin_menu_opened",
                new Dictionary<string, object>
                {
                    { "workflowType", SelectedWorkflowTypeName },
                    { "projectId", _project.Id.ToString() }
                }).Safe("Failed to track workflow pin menu opened event");
        }
    }

    public ICommand ShowWorkflowPinLink
    {
        get
        {
            // A new pin opens the selection of the workflow it is linked to.
            return _showWorkflowPinLink ??= new MvxCommand<AnnotationViewModel>(ShowWorkflowSelection);
        }
    }
    
    /// <summary>
    /// Off WPF, the modal is shown synchronously and the task completes at once. On WPF, the 100 ms
    /// delay lets the pointer event finish before the modal runs on the main thread through the
    /// dispatcher.
    /// </summary>
    private async Task ShowModalAfterTouchUp(Action showModal)
    {
        bool isWPF = DeviceInfo!.IsWPF();
        
        if (!isWPF)
        {
            showModal();
            return;
        }
        
        // On WPF, wait for touch/click event to complete before showing modal
        // This prevents ASyncAlert's MainThread.InvokeOnMainThreadAsync deadlock
        // when processing PointerReleased from the hyperlink translate icon
        await Task.Delay(100);
        await Dispatcher.ExecuteOnMainThreadAsync(showModal);
    }

    /// <summary>
    /// TextState is first updated through SetCurrentAnnotationState. Other tools are then
    /// deselected, and the service receives the updated state. The command is disabled whenever
    /// IsAnnotationToolsEnabled is false.
    /// </summary>
    public IMvxCommand Text =>
        _text ??= new MvxCommand
        (
            () =>
            {
                _analyticsService.TrackEvent("annotation_text_tool_clicked");
                SetCurrentAnnotationState(ref _textState, () => TextState);
                    UnselectAllAnnotationToolsExcept(AnnotationType.Text);
                    _annotationService.AddAnnotation(AnnotationType.Text, TextState);
            },
            () => IsAnnotationToolsEnabled
        );
    
    public bool AreaMeasureSelected { get; set; }

    /// <summary>
    /// Besides tool availability, measuring also needs LayersReady. This command always clears the
    /// annotation selection.
    /// </summary>
    public IMvxCommand ToggleMeasure => _toggleMeasure
                                     ??= new MvxCommand(
                                         () => ExecuteToggleMeasure(),
                                         () => IsAnnotationToolsEnabled && LayersReady);

    /// <summary>
    /// Toggles measuring. Switching on refreshes the measure tool commands and hides the hyperlink
    /// layer; switching off deletes invalid calibration measures and shows the layer again.
    /// unselectAnnotations lets callers keep the current selection.
    /// </summary>
    private void ExecuteToggleMeasure(bool unselectAnnotations = true)
    {
        _analyticsService.TrackEvent("annotation_measure_tool_clicked");

        if (unselectAnnotations)
        {
            // Unselect all annotations when the measure tool is toggled
            _annotationService.UnselectAllAnnotations();
        }
        
        MeasureState = !MeasureState;
        if (MeasureState)
        {
            RaiseMeasureToolsCanExecuteChanged();
            ShowHyperlinksLayer = false;

            // A ratio that is NaN, or whose magnitude is below double.Epsilon, counts as
            // uncalibrated. Example: a ratio of 0 gives 0 < Epsilon, so existing calibration
            // measures are removed and the calibrate toast opens. A ratio of 0.02 skips this step.
            if (double.IsNaN((double)_annotationService.CurrentCalibrationRatio) ||
                Math.Abs((double)_annotationService.CurrentCalibrationRatio) < double.Epsilon)
            {
                // ToArray takes a snapshot, so any change RemoveAnnotation makes to MyAnnotations
                // does not disturb this loop.
                foreach (var measure in _annotationService.MyAnnotations.Where(a => a.AnnotationType == AnnotationType.CalibrationMeasure).ToArray())
                {
                    _annotationService.RemoveAnnotation(measure);
                }

                ShowCalibrateSheetToast();
            }
        }
        else
        {
            _annotationService.DeleteInvalidCalibrationMeasures();
            ShowHyperlinksLayer = true;
        }

        // The redraw runs in both directions, so the page reflects the hyperlink layer and any
        // removed measures.
        _annotationManager.RedrawAll("Main");
    }
    
    /// <summary>
    /// Leaves every measure state: a half-drawn invalid measure is removed, calibration is turned
    /// off, no measure group stays selected, the hyperlink layer is shown and other views are
    /// closed. The command is enabled only when the service exists and is in edition mode, and
    /// neither smart link creation nor hyperlink mode is active.
    /// </summary>
    public IMvxCommand ExitMeasure => _exitMeasure ??= new MvxCommand<object>(
        _ =>
        {
            var annotation = _annotationService.FocusedAnnotation;
            if (annotation?.State == AnnotationState.BeingDrawn && !annotation.IsValid())
            {
                // The measure being drawn is invalid, erase it
                _annotationService.RemoveAnnotation(annotation);
            }

            MeasureState = false;
            ShowHyperlinksLayer = true;
            CalibrationMeasureState = false;
            _annotationService.SetSelectedMeasureGroup(null);

            CloseOtherViews();
            _annotationManager.RedrawAll("Main");
        },
        _ => _annotationService is { Mode: EditionMode.Edition } && !InCreateSmartLinkMode && !HyperlinkState);

    public IMvxCommand Hyperlink => _hyperlink
                                    ??= new MvxCommand(() =>
                                        {
                                            _analyticsService.TrackEvent("annotation_hyperlink_tool_clicked");

                                            // HyperlinkState decides the direction. When it is
                                            // off, other tools are deselected and hyperlink
                                            // creation starts; when it is on,
                                            // DisableCreateHyperlinkMode(false) ends creation.
                                            if (!HyperlinkState)
                                            {
                                                UnselectAllAnnotationToolsExcept(AnnotationType.Hyperlink);
                                                EnableCreateHyperlinkMode();
                                            }
                                            else
                                            {
                                                DisableCreateHyperlinkMode(false);
                                            }
                                        }, 
                                        () => IsAnnotationToolsEnabled);

    public bool SelectSmartLinkOptionOpened
    {
        get => _selectSmartLinkOptionOpened;
        set => SetProperty(ref _selectSmartLinkOptionOpened, value);
    }
    
    /// <summary>
    /// The parameter is the view the popover is anchored to. Without smart link edit rights, an
    /// alert is shown and nothing is toggled. The potential smart links popover is closed first, so
    /// opening this popover also closes that one.
    /// </summary>
    public IMvxCommand ToggleSelectSmartLinkOption => _toggleSelectSmartLinkOption ??= new MvxCommand<object>(
        originatingView =>
        {
            _analyticsService.TrackEvent("annotation_smartlink_tool_clicked");

            if (!CanEditSmartLinks)
            {
                _asyncAlert.ShowSystem(Localize("cannot_edit_smartlink_title"), Localize("cannot_edit_smartlink_message"), Localize("ok")).FireAndForget();
                return;
            }
            
            if (PotentialSmartLinksViewOpened)
                TogglePotentialSmartLinks.Execute();
            
            SelectSmartLinkOptionOpened = !SelectSmartLinkOptionOpened;

            if (SelectSmartLinkOptionOpened)
                this.ShowPopoverViewModel<SelectSmartLinkOptionViewModel>(originatingView, context: SelectSmartLinkOptionViewModel.StaticContext);
            else
                Close(SelectSmartLinkOptionViewModel.StaticContext);
        },
        _ => IsAnnotationToolsEnabled);

    /// <summary>
    /// Opening closes the layers popover first; closing only closes this popover. The command is
    /// disabled in count mode. The other commands in this file call it only while it is open, so
    /// they only close it and need no anchor view.
    /// </summary>
    public IMvxCommand TogglePotentialSmartLinks => _togglePotentialSmartLinks ??= new MvxCommand<object>(
        originatingView =>
        {
            PotentialSmartLinksViewOpened = !PotentialSmartLinksViewOpened;

            if (PotentialSmartLinksViewOpened)
            {
                if (ManageLayersViewOpened)
                    ToggleManageLayers.Execute();

                this.ShowPopoverViewModel<ManageSmartLinksViewModel>(originatingView, context: ManageSmartLinksViewModel.StaticContext);
            }
            else
                Close(ManageSmartLinksViewModel.StaticContext);
        }, _ => !IsCountMode);

    public IMvxCommand ToggleAddSmartLink => _toggleAddSmartLink ??= new MvxCommand(
        () =>
        {
            // Offline, an error alert is shown, and neither the option popover nor the creation
            // mode changes.
            if (!IsConnected)
            {
                Mvx.IoCProvider.Resolve<IAsyncAlert>()
                    .ShowSystem(Localize("error"), Localize("create_hyperlink_no_connection"), Localize("ok"));
                return;
            }
            
            // The option popover flag is flipped first, then creation mode is toggled according to
            // _inCreateSmartLinkMode. Entering creation mode deselects every annotation tool,
            // because no type is excluded.
            ToggleSelectSmartLinkOption.Execute();

            if (_inCreateSmartLinkMode)
            {
                DisableCreateSmartLinkMode(false);
            }
            else
            {
                UnselectAllAnnotationToolsExcept();
                EnableCreateSmartLinkMode();
            }
        }, () => !IsCountMode);
    
    /// <summary>
    /// Opening closes both smart link popovers first, then passes the serialized project users and
    /// the project role to the layers popover. The command is disabled during smart link creation,
    /// hyperlink mode and count mode, and until layers are ready.
    /// </summary>
    public IMvxCommand ToggleManageLayers => _toggleManageLayers ??= new MvxCommand<object>(
        originatingView =>
            {
                _analyticsService.TrackEvent("annotation_layers_tool_clicked");
                
                ManageLayersViewOpened = !ManageLayersViewOpened;

                if (ManageLayersViewOpened)
                {
                    if (SelectSmartLinkOptionOpened)
                        ToggleSelectSmartLinkOption.Execute();
                    
                    if (PotentialSmartLinksViewOpened)
                        TogglePotentialSmartLinks.Execute();

                    this.ShowPopoverViewModel<ManageLayersViewModel>(originatingView,
                        new { usersInProject = UsersInProject.Serialize(), role = _project.ProjectRole },
                        ManageLayersViewModel.StaticContext);
                }
                else
                    Close(ManageLayersViewModel.StaticContext);
            },
        _ => InCreateSmartLinkMode == false && LayersReady && !HyperlinkState && !IsCountMode);
    
    //Manage Layer
    public int NbHiddenLayers
    {
        // Until layers are ready the getter returns 0. The stored value is kept and returned once
        // LayersReady is true.
        get => LayersReady ? _nbHiddenLayers : 0;
        set => SetProperty(ref _nbHiddenLayers, value);
    }
    
    //Count mode
    public bool IsCountPaused => _annotationService.IsCountPaused;
    public string PauseText => IsCountPaused ? Localize("count_resume_count") : Localize("count_pause_count");
    public bool ExitVisible => IsCountMode || MeasureState;

    /// <summary>
    /// The paused flag lives in the annotation service and IsCountPaused has no setter, so both
    /// dependent properties are notified by hand after toggling.
    /// </summary>
    public IMvxCommand TogglePauseCount => _togglePauseCountmode
                                     ??= new MvxCommand(
                                         () => { 
                                             _annotationService.TogglePauseCount();
                                             RaisePropertyChanged(() => IsCountPaused);
                                             RaisePropertyChanged(() => PauseText);
                                             });

    public bool CountViewOpened
    {
        get => _countViewOpened;
        set => SetProperty(ref _countViewOpened, value);
    }
    
    // Set the sheet with the color and layer options
    public IMvxCommand ToggleCountView => _toggleCountView ??= new MvxCommand<object>(
        originatingView =>
            {
                _analyticsService.TrackEvent("annotation_count_tool_clicked");
                
                // Opening forces edition mode, clears tools and other views, enters count mode,
                // then redraws. Closing only closes the count and color popovers, so count mode
                // stays on until CloseCountMode runs. The can-execute check reduces to: no smart
                // link creation, no hyperlink mode, layers ready, and either count mode or edition
                // mode.
                CountViewOpened = !CountViewOpened;

                if (CountViewOpened)
                {
                    _annotationService.Mode = EditionMode.Edition;
                    UnselectAllAnnotationToolsExcept();
                    CloseOtherViews();
                    IsCountMode = true;

                    this.ShowPopoverViewModel<CountViewModel>(originatingView,
                        new { arguments = UsersInProject.Serialize() }, "CountViewModel");
                    _annotationManager.RedrawAll("Main");
                }
                else
                {
                    Close(SelectCountColorViewModel.StaticContext);
                    Close("CountViewModel");
                }
            },
        _ => InCreateSmartLinkMode == false && !HyperlinkState 
             && LayersReady && ((_annotationService?.Mode == EditionMode.Edition && !IsCountMode) || IsCountMode));

    /// <summary>
    /// Closes the count, color and layers popovers. The layer-change check must run before Mode is
    /// set to Edition, because the check reads Mode. Count is then unpaused and the selected group
    /// exited before the redraw.
    /// </summary>
    public IMvxCommand CloseCountMode => _closeCountMode
                                     ??= new MvxCommand(
                                         () =>
                                         {
                                             Close(SelectCountColorViewModel.StaticContext);
                                             Close("CountViewModel");
                                             Close(ManageLayersViewModel.StaticContext);

                                             CountViewOpened = false;
                                             if (_annotationService.Mode == EditionMode.ChangingAnnotationLayerForCount)
                                             {
                                                 DisableAnnotationChangeLayerMode(false).FireAndForget();
                                             }
                                             
                                             _annotationService.Mode = EditionMode.Edition;
                                             IsCountMode = false;
                                             _annotationService.TogglePauseCount(false);
                                             RaisePropertyChanged(() => IsCountPaused); //we can not use RaisePropertyChanged with a bool value so we force the notification when the attribute _isCountPaused change to false.
                                             _annotationService.ExitSelectedGroup();
                                             _annotationManager.RedrawAll("Main");
                                         });

    //Selected stamp
    public ICommand ToggleSelectStampCommand { get; private set; }

    public bool PotentialSmartLinksViewOpened
    {
        get => _potentialSmartLinksViewOpened;
        set => SetProperty(ref _potentialSmartLinksViewOpened, value);
    }

    public bool SelectStampViewOpened
    {
        get => _selectStampViewOpened;
        set => SetProperty(ref _selectStampViewOpened, value);
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        // ToggleSelectStampCommand stays null until this line runs after base.InitCommands.
        // RaiseAnnotationToolsCanExecuteChanged reads it, so InitCommands must run first.
        ToggleSelectStampCommand = CommandFactory.CreateCommand<object>(ToggleSelectStamp, _ => IsAnnotationToolsEnabled);
    }

    void ToggleSelectStamp(object originatingView)
    {
        _analyticsService.TrackEvent("annotation_stamp_tool_clicked");

        SelectStampViewOpened = !SelectStampViewOpened;

        if (SelectStampViewOpened)
        {
            // The popover receives the serialized stamp location as its argument.
            var vm = new { location = SelectStampLocation.Serialize() };
            this.ShowPopoverViewModel<SelectStampViewModel>(originatingView, vm, SelectStampViewModel.StaticContext);
        }
        else
        {
            Close(SelectStampViewModel.StaticContext);
        }
    }

    /// <summary>
    /// Resets the tool state matching the given type, then tells the service that type is
    /// unselected. All eight shape types share ShapeState. For the linear and area measure tools,
    /// ShowUndoAnnotationBottomButtons(false, ...) is called only when the focused annotation
    /// belongs to that measure family.
    /// </summary>
    protected override void UnselectAnnotationCommand(AnnotationType annotationType)
    {
        if (annotationType == AnnotationType.Cloud)
            CloudState = AnnotationToolState.Unselected;
        if(annotationType == AnnotationType.Photo)
            PhotoState = false;
        if(annotationType == AnnotationType.Issue)
            IssueState = false;
        if (annotationType == AnnotationType.WorkflowPin)
            WorkflowPinToolState = AnnotationToolState.Unselected;
        if (annotationType == AnnotationType.Hyperlink)
            DisableCreateHyperlinkMode(false);
        if (annotationType == AnnotationType.CalibrationMeasure)
            CalibrationMeasureState = false;
        if (annotationType == AnnotationType.LinearMeasure)
        {
            if (_annotationService.FocusedAnnotation?.AnnotationType is AnnotationType.LinearMeasure or AnnotationType.PolylineMeasure)
               ShowUndoAnnotationBottomButtons(false, _annotationService.FocusedAnnotation);
            LineMeasureState = false;
        }
        if(annotationType == AnnotationType.GeneralMeasure)
        {
            if (_annotationService.FocusedAnnotation?.AnnotationType is AnnotationType.GeneralMeasure or AnnotationType.AreaMeasure)
               ShowUndoAnnotationBottomButtons(false, _annotationService.FocusedAnnotation);
            AreaMeasureState = false; 
        }
        if (annotationType == AnnotationType.Highlighter)
            HighlighterState = AnnotationToolState.Unselected;
        if (annotationType == AnnotationType.ArrowWithText)
            ArrowWithTextState = AnnotationToolState.Unselected;
        if (annotationType == AnnotationType.Marker)
            MarkerState = AnnotationToolState.Unselected;
        if (annotationType == AnnotationType.Text)
            TextState = AnnotationToolState.Unselected;
        if (annotationType is AnnotationType.FilledRectangle or AnnotationType.FilledEllipse or AnnotationType.Rectangle
            or AnnotationType.Ellipse or AnnotationType.Arrow or AnnotationType.Line or AnnotationType.Polyline
            or AnnotationType.Polygon)
            ShapeState = AnnotationToolState.Unselected;
        if (annotationType == AnnotationType.WorkflowPin)
            WorkflowPinToolState = AnnotationToolState.Unselected;

        _annotationService.AddAnnotation(annotationType, AnnotationToolState.Unselected);
    }
    
    protected override void RaiseAnnotationToolsCanExecuteChanged()
    {
        // Measure tool commands are refreshed through the base method before the annotation tool
        // commands below.
        base.RaiseMeasureToolsCanExecuteChanged();
            
        RaisePropertyChanged(nameof(IsAnnotationToolsEnabled));

        // Each lazy command getter creates its command if needed, so this also works before the
        // view has read the commands.
        ToggleCloud.RaiseCanExecuteChanged();
        ToggleArrowWithText.RaiseCanExecuteChanged();
        ToggleMarker.RaiseCanExecuteChanged();
        ToggleHighlighter.RaiseCanExecuteChanged();
        TogglePhoto.RaiseCanExecuteChanged();
        ToggleIssue.RaiseCanExecuteChanged();
        Text.RaiseCanExecuteChanged();
        ToggleSelectColor.RaiseCanExecuteChanged();
        ToggleMeasureSelectColor.RaiseCanExecuteChanged();
        Hyperlink.RaiseCanExecuteChanged();
        ShowSelectPhoto.RaiseCanExecuteChanged();
        ShowIssue.RaiseCanExecuteChanged();
        ToggleMeasure.RaiseCanExecuteChanged();
        ToggleSelectSmartLinkOption.RaiseCanExecuteChanged();
        ToggleManageLayers.RaiseCanExecuteChanged();
        ToggleCountView.RaiseCanExecuteChanged();
        ToggleCompareSelection.RaiseCanExecuteChanged();
        ShowPopoverFilter.RaiseCanExecuteChanged();
        ToggleSelectStampCommand.RaiseCanExecuteChanged();
        ToggleMultiSelectCommand.RaiseCanExecuteChanged();
    }
}
