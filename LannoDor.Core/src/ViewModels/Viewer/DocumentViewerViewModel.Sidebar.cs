/*
 * Holds the document viewer's sidebar tool state: a flag or AnnotationToolState for each tool,
 * commands that switch tools, and commands that open popovers and modals for an annotation. The
 * cloud, arrow, marker, highlighter, photo and issue toggles follow one order: log an analytics
 * event, flip that tool's state, unselect the other tools through
 * UnselectAllAnnotationToolsExcept, then pass the new state to the annotation service with
 * AddAnnotation. Setters of the hyperlink, multi-select, count and smart-link flags call
 * RaiseAnnotationToolsCanExecuteChanged, because the tool commands' can-execute checks read
 * several of those flags. The measure and count setters raise the visibility properties they
 * affect and then call OnCountOrMeasureModeChanged.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer
{
    public partial class DocumentViewerViewModel
    {
        /// <summary>
        /// Read from the project role on every access, with no cached field, so a role change shows
        /// on the next read; ShowHyperlinkPopup uses it to let non-owners edit.
        /// </summary>
        public bool CanEditOtherAnnotations => _project.ProjectRole.CanEditOtherAnnotations();
        #region PhotoLocation
        /// <summary>
        /// Plain flag flipped by TogglePhoto; SetProperty raises a change only when the value
        /// differs.
        /// </summary>
        public bool PhotoState
        {
            get => _photoState;
            set => SetProperty(ref _photoState, value);
        }
        #endregion
        #region Issue
        /// <summary>
        /// IsPinToolActive is raised only when SetProperty reports a real change, so setting the
        /// same value twice notifies once.
        /// </summary>
        public bool IssueState
        {
            get => _issueState;
            set
            {
                if (SetProperty(ref _issueState, value))
                    RaisePropertyChanged(nameof(IsPinToolActive)).FireAndForget();
            }
        }

        /// <summary>
        /// With no workflow icon chosen, the pin button follows the issue tool. Otherwise it
        /// follows the workflow pin tool. This is why each of the three setters also raises this
        /// property.
        /// </summary>
        public bool IsPinToolActive => string.IsNullOrEmpty(SelectedWorkflowTypeIconName)
                                    ? IssueState
                                    : WorkflowPinToolState != AnnotationToolState.Unselected;

        /// <summary>
        /// Chooses the path of TogglePinMenuCommand: false makes the pin button run ToggleIssue,
        /// true makes it open the pin menu.
        /// </summary>
        public bool IsWorkflowPinsEnabled
        {
            get => _isWorkflowPinsEnabled;
            set => SetProperty(ref _isWorkflowPinsEnabled, value);
        }

        /// <summary>
        /// Reset to Unselected whenever the issue tool is chosen through
        /// UnselectAllAnnotationToolsExcept(AnnotationType.Issue).
        /// </summary>
        public AnnotationToolState WorkflowPinToolState
        {
            get => _workflowPinState;
            set
            {
                if (SetProperty(ref _workflowPinState, value))
                    RaisePropertyChanged(nameof(IsPinToolActive)).FireAndForget();
            }
        }

        /// <summary>
        /// Id, name and icon of the chosen workflow type are stored separately, and only the icon
        /// setter raises IsPinToolActive, so with an id set but a null or empty icon name the pin
        /// button still follows IssueState.
        /// </summary>
        public Guid SelectedWorkflowTypeId
        {
            get => _selectedWorkflowTypeId;
            set => SetProperty(ref _selectedWorkflowTypeId, value);
        }

        public string SelectedWorkflowTypeName
        {
            get => _selectedWorkflowTypeName;
            set => SetProperty(ref _selectedWorkflowTypeName, value);
        }

        public string SelectedWorkflowTypeIconName
        {
            get => _selectedWorkflowTypeIconName;
            set
            {
                if (SetProperty(ref _selectedWorkflowTypeIconName, value))
                    RaisePropertyChanged(nameof(IsPinToolActive)).FireAndForget();
            }
        }
        #endregion
        #region AnnotationButtonsState

        /// <summary>
        /// The setter ignores SetProperty's result and raises tool can-execute on every set, even
        /// an unchanged one, because CanToggleCommand and IsAnnotationToolsEnabled both read this
        /// flag.
        /// </summary>
        public bool HyperlinkState
        {
            get => _hyperlinkState;
            set
            {
                SetProperty(ref _hyperlinkState, value);
                RaiseAnnotationToolsCanExecuteChanged();
            }
        }

        /// <summary>
        /// Also raises tool can-execute on every set, although neither CanToggleCommand nor
        /// IsAnnotationToolsEnabled reads this flag.
        /// </summary>
        public bool MultiSelectState
        {
            get => _multiSelectState;
            set
            {
                SetProperty(ref _multiSelectState, value);
                RaiseAnnotationToolsCanExecuteChanged();
            }
        }

        /// <summary>
        /// The sidebar stays hidden while measuring, whatever the base value is.
        /// </summary>
        public override bool IsSidebarVisible
        {
            // For example, a base value of true with MeasureState true reads as false; the setter
            // stores into the base unchanged, so the base value returns once measuring ends.
            get => base.IsSidebarVisible && !MeasureState;
            set => base.IsSidebarVisible = value;
        }

        /// <summary>
        /// Turning measuring off also ends calibration and unselects every tool. Turning it on
        /// closes the other views. Visibility-related properties are raised after that, so bindings
        /// read the new state.
        /// </summary>
        public bool MeasureState
        {
            get => _measureState;
            set
            {
                // The result of SetProperty is not checked, so every step below runs even when the
                // value did not change.
                SetProperty(ref _measureState, value);
                RaisePropertyChanged(() => IsSaveAndExitMeasureVisible);
                RaisePropertyChanged(() => IsMeasureUndoRedoVisible);
                RaisePropertyChanged(() => IsSidebarVisible);
                // Calibration is ended only on the way out of measuring; turning measuring on
                // leaves CalibrationMeasureState as it was.
                if (!value && CalibrationMeasureState)
                {
                    CalibrationMeasureState = false;
                }
                // Passing AnnotationType.None excludes no tool, so leaving measure mode unselects
                // all of them.
                if (!_measureState)
                {
                    UnselectAllAnnotationToolsExcept(AnnotationType.None);
                }
                else
                {
                    CloseOtherViews();
                }
                // Raised after CloseOtherViews and the tool reset, so bindings read navigation and
                // top-bar state as it is once those steps have run.
                RaisePropertyChanged(() => DocumentNavigationVisible);
                RaisePropertyChanged(() => ShouldShowTopPageIndicator);
                RaisePropertyChanged(() => IsTopBarVisible);
                OnCountOrMeasureModeChanged();
            }
        }

        /// <summary>
        /// Count mode disables the annotation tools through CanToggleCommand and
        /// IsAnnotationToolsEnabled, so can-execute is raised with the navigation and
        /// page-indicator properties, and views re-read them on every set.
        /// </summary>
        public bool IsCountMode
        {
            get => _isCountMode;
            set
            {
                SetProperty(ref _isCountMode, value);
                RaisePropertyChanged(() => IsTopBarVisible);
                RaisePropertyChanged(() => IsSaveAndExitMeasureVisible);
                RaisePropertyChanged(() => IsMeasureUndoRedoVisible);
                RaisePropertyChanged(() => IsCountUndoRedoVisible);
                RaiseAnnotationToolsCanExecuteChanged();
                RaisePropertyChanged(() => DocumentNavigationVisible);
                RaisePropertyChanged(() => ShouldShowTopPageIndicator);
                RaisePropertyChanged(() => CanMoveToPreviousDocument);
                RaisePropertyChanged(() => CanMoveToPreviousPage);
                RaisePropertyChanged(() => CanMoveToNextPage);
                RaisePropertyChanged(() => CanMoveToNextDocument);
                OnCountOrMeasureModeChanged();
            }
        }

        /// <summary>
        /// Also read, through its field, by the can-execute checks of ShowSelectPhoto, ShowIssue
        /// and ShowWorkflow, but this setter only raises the annotation tool commands.
        /// </summary>
        public bool InCreateSmartLinkMode
        {
            get => _inCreateSmartLinkMode;
            set
            {
                SetProperty(ref _inCreateSmartLinkMode, value);
                RaiseAnnotationToolsCanExecuteChanged();
            }
        }

        /// <summary>
        /// Follows MeasureState alone, though the IsCountMode setter also raises it.
        /// </summary>
        public bool IsSaveAndExitMeasureVisible =>  MeasureState;

        /// <summary>
        /// Stored and raised here only; none of the commands in this class reads it.
        /// </summary>
        public bool SmartlinkState
        {
            get => _smartlinkState;
            set => SetProperty(ref _smartlinkState, value);
        }

        public bool ManageLayersViewOpened
        {
            get => _manageLayersViewOpened;
            set => SetProperty(ref _manageLayersViewOpened, value);
        }
        #endregion
        /// <summary>
        /// Issue pins and workflow pins exclude each other, so choosing one turns the other off.
        /// The stamp picker closes for any tool other than stamp.
        /// </summary>
        public override void UnselectAllAnnotationToolsExcept(AnnotationType except = AnnotationType.None)
        {
            // The base call runs first, then the viewer-specific rules below are applied on top of
            // its result.
            base.UnselectAllAnnotationToolsExcept(except);
            // ExecuteIfPossible toggles the stamp picker closed only if that command's can-execute
            // allows it; the picker stays open when stamp is the tool being kept.
            if (SelectStampViewOpened && except != AnnotationType.Stamp)
                ToggleSelectStampCommand.ExecuteIfPossible();

            // For example, except Issue resets WorkflowPinToolState but leaves IssueState alone,
            // so the issue toggle's new state survives.
            if (except == AnnotationType.Issue)
                WorkflowPinToolState = AnnotationToolState.Unselected;
            // The opposite case: choosing a workflow pin clears IssueState, which raises
            // IsPinToolActive if it was true.
            if (except == AnnotationType.AddressedWorkflowPin)
                IssueState = false;
        }

        /// <summary>
        /// Tool toggles run only in Edition mode, and not while a smart link is being created, a
        /// hyperlink is active or count mode is on.
        /// </summary>
        protected override bool CanToggleCommand() => _annotationService.Mode == EditionMode.Edition
                                                   && !InCreateSmartLinkMode
                                                   && !HyperlinkState
                                                   && !IsCountMode;

        /// <summary>
        /// The annotation id is both the popup's argument and its context, and editing is allowed
        /// for the owner or for a role that may edit other users' annotations.
        /// </summary>
        public ICommand ShowHyperlinkPopup => _showHyperlinkPopup ??= new MvxCommand<AnnotationViewModel>(annotation => ShowPopoverViewModel<HyperlinkPopupViewModel>(
                                                                                                        annotation.PhysicalAnnotation,
                                                                                                        new
                                                                                                        {
                                                                                                            hyperlinkAnnotationId = annotation.Id.ToString(),
                                                                                                            canEdit = (annotation.IsOwner || CanEditOtherAnnotations)
                                                                                                        }, annotation.Id.ToString()));

        /// <summary>
        /// Keyed by takeoff snapshot id rather than annotation id, so the legend popup belongs to
        /// one snapshot.
        /// </summary>
        public ICommand ShowEstimateLegendPopup => _showEstimateLegendPopup ??= new MvxCommand<SmartPathAnnotationViewModel>(annotation => ShowPopoverViewModel<EstimateLegendPopupViewModel>(
                                                                                                        annotation.PhysicalAnnotation,
                                                                                                        new
                                                                                                        {
                                                                                                            TakeoffSnapshotId = annotation.TakeoffSnapshotId.ToString(),
                                                                                                            ViewportId = annotation.ViewportId.ToString()
                                                                                                        }, annotation.TakeoffSnapshotId.ToString()));
        
        /// <summary>
        /// The sticky note popover uses the annotation id both as its argument and as its context
        /// key, so it is tied to one annotation.
        /// </summary>
        public ICommand ShowEstimateStickyNotePopup => _showEstimateStickyNotePopup ??= new MvxCommand<SmartPathAnnotationViewModel>(annotation => ShowPopoverViewModel<EstimateStickyNotePopupViewModel>(
                                                                                                        annotation.PhysicalAnnotation,
                                                                                                        new { Id = annotation.Id.ToString() }, annotation.Id.ToString()));

        /// <summary>
        /// Keyed the same way as the sticky note popover, by annotation id as both argument and
        /// context.
        /// </summary>
        public ICommand ShowEstimateCommentPopup => _showEstimateCommentPopup ??= new MvxCommand<SmartPathAnnotationViewModel>(annotation => ShowPopoverViewModel<EstimateCommentPopupViewModel>(
                                                                                                        annotation.PhysicalAnnotation,
                                                                                                        new { Id = annotation.Id.ToString() }, annotation.Id.ToString()));

        /// <summary>
        /// The can-execute ignores the Guid argument and checks only Edition mode and smart-link
        /// creation, not whether a document is loaded, while the action reads the project id from
        /// DocumentItemViewModel.Document when it runs.
        /// </summary>
        public IMvxCommand ShowSelectPhoto
        {
            get => _showSelectPhoto ??= new MvxCommand<Guid>(
                annotationId =>
                {
                    // The first argument true is passed straight to ShowModalViewModel; the modal
                    // gets the annotation id and the project id as its parameters.
                    ShowModalViewModel<SelectPhotoViewModel>(
                        true, 
                        parameterValuesObject: new
                        {
                            annotationId, 
                            projectId = DocumentItemViewModel.Document.ProjectId
                        });
                },
                (_) => _annotationService.Mode == EditionMode.Edition && !_inCreateSmartLinkMode
            );
        }

        /// <summary>
        /// The annotation Guid is passed directly to ShowIssueForAnnotation as a method group, with
        /// the same Edition and smart-link check as ShowSelectPhoto.
        /// </summary>
        public IMvxCommand ShowIssue
        {
            get => _showIssue ??= new MvxCommand<Guid>(
                ShowIssueForAnnotation,
                (_) => _annotationService.Mode == EditionMode.Edition && !_inCreateSmartLinkMode
            );
        }

        /// <summary>
        /// Same pattern as ShowIssue, with OpenPinWorkflow receiving the annotation Guid.
        /// </summary>
        public IMvxCommand ShowWorkflow
        {
            get => _showWorkflow ??= new MvxCommand<Guid>(
                OpenPinWorkflow,
                (_) => _annotationService.Mode == EditionMode.Edition && !_inCreateSmartLinkMode
            );
        }

        /// <summary>
        /// Focus is cleared and other tools are unselected before multi-select starts, so a single
        /// focused annotation does not stay active. Turning it off returns to Edition mode.
        /// </summary>
        public IMvxCommand ToggleMultiSelectCommand
        {
            get => _toggleMultiSelectCommand ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_multiselect_tool_clicked");
                // The command never sets MultiSelectState itself; it only reads the flag to choose
                // between enabling and disabling.
                if (!MultiSelectState)
                {
                    // Focus is cleared before other tools are unselected and multi-select is
                    // enabled.
                    _annotationService.FocusedAnnotation = null;
                    UnselectAllAnnotationToolsExcept(AnnotationType.MultipleSelect);
                    _annotationService.EnableMultiSelect();
                }
                else
                {
                    // Leaving multi-select passes EditionMode.Edition as the mode to return to.
                    _annotationService.DisableMultiSelect(EditionMode.Edition);
                }
            }, () => IsAnnotationToolsEnabled);
        }

        public IMvxCommand ToggleCloud
        {
            get => _toggleCloud ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_cloud_tool_clicked");
                // The field is passed by reference and the getter reads the updated value, so
                // CloudState is already the new state when AddAnnotation reads it below.
                SetCurrentAnnotationState(ref _cloudState, () => CloudState);
                // Unselecting runs after the cloud state is set, with Cloud excluded, so only the
                // other tools are cleared.
                UnselectAllAnnotationToolsExcept(AnnotationType.Cloud);
                // The service receives the state after the toggle, so it can both start and stop
                // cloud drawing.
                _annotationService.AddAnnotation(AnnotationType.Cloud, CloudState, true);
            }, () => IsAnnotationToolsEnabled);
        }

        /// <summary>
        /// Also needs the document and its item to be loaded, so the tools stay off while the
        /// viewer has no document.
        /// </summary>
        public bool IsAnnotationToolsEnabled => _annotationService.Mode == EditionMode.Edition
                                        && !InCreateSmartLinkMode
                                        && !HyperlinkState
                                        && !IsCountMode
                                        && Document is not null
                                        && DocumentItemViewModel is not null;

        public IMvxCommand ToggleArrowWithText
        {
            get => _toggleArrowWithText ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_arrowwithtext_tool_clicked");
                SetCurrentAnnotationState(ref _arrowWithTextState, () => ArrowWithTextState);
                UnselectAllAnnotationToolsExcept(AnnotationType.ArrowWithText);
                _annotationService.AddAnnotation(AnnotationType.ArrowWithText, ArrowWithTextState, true);
            }, () => IsAnnotationToolsEnabled);
        }

        public IMvxCommand ToggleMarker
        {
            get => _toggleMarker ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_marker_tool_clicked");
                // Marker and highlighter pass an extra true that cloud and arrow do not.
                SetCurrentAnnotationState(ref _markerState, () => MarkerState, true);
                UnselectAllAnnotationToolsExcept(AnnotationType.Marker);
                _annotationService.AddAnnotation(AnnotationType.Marker, MarkerState, true);
            }, () => IsAnnotationToolsEnabled);
        }

        public IMvxCommand ToggleHighlighter
        {
            get => _toggleHighlighter ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_highlighter_tool_clicked");
                // Same flow as the marker, with the same extra true passed to
                // SetCurrentAnnotationState.
                SetCurrentAnnotationState(ref _highlighterState, () => HighlighterState, true);
                UnselectAllAnnotationToolsExcept(AnnotationType.Highlighter);
                _annotationService.AddAnnotation(AnnotationType.Highlighter, HighlighterState, true);
            }, () => IsAnnotationToolsEnabled);
        }

        /// <summary>
        /// Gated by CanToggleCommand rather than IsAnnotationToolsEnabled, so unlike the cloud,
        /// arrow, marker and highlighter tools it does not need a loaded document.
        /// </summary>
        public IMvxCommand TogglePhoto
        {
            get => _togglePhoto ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_photo_tool_clicked");
                // Photo uses a plain bool, mapped to Selected or Unselected when it is handed to
                // the annotation service below.
                PhotoState = !PhotoState;
                // The photo tool is excluded even when it is toggled off, so other tools are
                // unselected either way.
                UnselectAllAnnotationToolsExcept(AnnotationType.Photo);
                _annotationService.AddAnnotation(AnnotationType.Photo, PhotoState ? AnnotationToolState.Selected : AnnotationToolState.Unselected, true);
            }, () => CanToggleCommand());
        }

        public IMvxCommand ToggleIssue
        {
            get => _toggleIssue ??= new MvxCommand(() =>
            {
                _analyticsService.TrackEvent("annotation_issue_tool_clicked");
                // The IssueState setter raises IsPinToolActive; the unselect step then resets
                // WorkflowPinToolState, which raises it again only if that state changed.
                IssueState = !IssueState;
                UnselectAllAnnotationToolsExcept(AnnotationType.Issue);
                _annotationService.AddAnnotation(AnnotationType.Issue, IssueState ? AnnotationToolState.Selected : AnnotationToolState.Unselected, true);
            }, () => CanToggleCommand());
        }

        /// <summary>
        /// A plain auto-property with no change notification; it is serialized when the pin menu
        /// opens, so it must be set before TogglePinMenuCommand runs.
        /// </summary>
        public Point SelectPinMenuLocation { get; set; }

        public bool PinMenuViewOpened
        {
            get => _pinMenuViewOpened;
            set => SetProperty(ref _pinMenuViewOpened, value);
        }

        /// <summary>
        /// Without workflow pins the button acts as the plain issue toggle. Otherwise it opens or
        /// closes the pin menu at the stored location, and that path logs the same analytics event
        /// as the issue tool.
        /// </summary>
        public IMvxCommand<object> TogglePinMenuCommand
        {
            // originatingView is the anchor handed to ShowPopoverViewModel for the pin menu
            // popover.
            get => _togglePinMenuCommand ??= new MvxCommand<object>(originatingView =>
            {
                if (!IsWorkflowPinsEnabled)
                {
                    // ToggleIssue logs its own analytics event, so the event below is not logged
                    // twice on this path.
                    ToggleIssue.Execute();
                    return;
                }

                _analyticsService.TrackEvent("annotation_issue_tool_clicked");

                // The flag is flipped before the popover is shown or closed; if the popover is
                // dismissed elsewhere, SetPinMenuViewHidden clears the flag, so the next tap opens
                // the menu again instead of closing it.
                PinMenuViewOpened = !PinMenuViewOpened;
                if (PinMenuViewOpened)
                {
                    var locationModel = new { Location = SelectPinMenuLocation.Serialize() };
                    // PinMenuViewModel.StaticContext is the same key Close uses below, so only one
                    // pin menu is tracked at a time.
                    ShowPopoverViewModel<PinMenuViewModel>(originatingView, locationModel, PinMenuViewModel.StaticContext);
                }
                else
                {
                    Close(PinMenuViewModel.StaticContext);
                }
            }, _ => CanToggleCommand());
        }

        /// <summary>
        /// Only clears the flag and leaves any open popover as it is, unlike ClosePinMenu, which
        /// also closes it.
        /// </summary>
        public void SetPinMenuViewHidden()
        {
            PinMenuViewOpened = false;
        }
        
        /// <summary>
        /// Clears the flag first, then closes the popover by the same static context that
        /// TogglePinMenuCommand opened it with.
        /// </summary>
        public void ClosePinMenu()
        {
            PinMenuViewOpened = false;
            Close(PinMenuViewModel.StaticContext);
        }
    }
}
