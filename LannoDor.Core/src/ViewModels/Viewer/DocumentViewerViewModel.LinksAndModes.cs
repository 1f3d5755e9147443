/*
 * Drives the document viewer's hyperlink and smart link commands, its temporary editing modes, the
 * share popover, full-text search and the measure and calibration state. Each mode follows the
 * same pattern: an Enable method closes other views, sets a state flag and shows a toast, and the
 * matching Disable method clears the toast and either saves or discards. The annotation service
 * and annotation manager hold the annotations, layers, filters and edition mode that every mode
 * changes. Search runs asynchronously, and each new query replaces the previous cancellation token
 * so a stale result cannot overwrite a newer one.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Linq;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using System.Drawing;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using MvvmCross.WeakSubscription;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Task = System.Threading.Tasks.Task;
using LannoDor.Logging;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Threading;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Services;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using Point = LannoDor.Client.Entities.Annotations.Point;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel: BaseViewerViewModel, IPreventCloseAllPopups, ICurrentDocumentProvider, IMvxViewModel<global::Models.Navigation.DocumentViewerNavModel>, IDocumentRevisionViewModel
{
    /// <summary>
    /// URL hyperlinks open in the browser with no popover. Every other type opens a popover
    /// anchored at the hyperlink's view, keyed by the hyperlink Id string so that Close(id) can
    /// target it later, as EditSmartLink does.
    /// </summary>
    public ICommand ShowSmartLinkPopup =>
        _showSmartLinkPopup ??= new MvxCommand<HyperlinkViewModel>((hyperlinkViewModel) =>
        {
            if (hyperlinkViewModel.Hyperlink.HyperlinkType == HyperlinkType.Url)
            {
                Logger.Info("HyperlinkType Url. Opening Url in browser.");
                DeviceInfo.OpenUrl(hyperlinkViewModel.Hyperlink.Url);
            }
            else
            {
                Logger.Info($"Hyperlink Tapped with Id: {hyperlinkViewModel.Hyperlink.Id}");
                ShowPopoverViewModel<HyperlinkPopupViewModel>(
                    hyperlinkViewModel.View, new
                    {
                        smartlink = hyperlinkViewModel.Hyperlink.Serialize(),
                        canEdit = CanEditSmartLinks
                    },
                    hyperlinkViewModel.Hyperlink.Id.ToString());
            }
        });

    /// <summary>
    /// Takes the id of the temporary hyperlink annotation that DisableCreateHyperlinkMode passes
    /// when saving. It opens the creation popover under CreateHyperlinkViewModel.StaticContext.
    /// </summary>
    public ICommand CreateHyperlink => _createHyperlink ??= new MvxCommand<Guid>(
        (annotationId) =>
        {
            ShowPopoverViewModel<CreateHyperlinkViewModel>(parameterValuesObject: new
            {
                isEntryPoint = true,
                document = DocumentItemViewModel.Document.Serialize(),
                annotationId = annotationId.ToString(),
            }, context: CreateHyperlinkViewModel.StaticContext);
        });

    /// <summary>
    /// Passes the ParsedHyperlink itself as the navigation parameter, such as the ellipse built in
    /// DisableCreateSmartLinkMode.
    /// </summary>
    public ICommand CreateSmartLink => _createSmartLink ??= new MvxCommand<HyperlinkViewModel>(
        (hyperlinkViewModel) =>
        {
            ShowViewModel<CreateSmartLinkViewModel, ParsedHyperlink>(hyperlinkViewModel.Hyperlink);
        });

    public ICommand CopySmartLink =>
        _copySmartLink ??= new MvxCommand(
            () => { _ = _asyncAlert.ShowSystem("menu", "copy smartlink", "ok"); });

    public ICommand CloseSmartLink =>
        _closeSmartLink ??= new MvxCommand(
            () => { _ = _asyncAlert.ShowSystem("menu", "close smartlink", "ok"); });

    /// <summary>
    /// Closes the popover of the smart link being edited before recording the new id, so this
    /// command keeps at most one edit popover open. The popover is always opened with canEdit true
    /// and navigateToEdit true.
    /// </summary>
    public ICommand EditSmartLink => _editSmartLink ??= new MvxCommand<HyperlinkViewModel>(
        (hyperlinkViewModel) =>
        {
            if (_editedSmartLinkId != null)
            {
                Close(_editedSmartLinkId.ToString());
            }

            _editedSmartLinkId = hyperlinkViewModel.Hyperlink.Id;

            ShowPopoverViewModel<HyperlinkPopupViewModel>(
                hyperlinkViewModel.View, new
                {
                    smartlink = hyperlinkViewModel.Hyperlink.Serialize(),
                    navigateToEdit = true,
                    canEdit = true
                },
                hyperlinkViewModel.Hyperlink.Id.ToString());
        });

    /// <summary>
    /// The connectivity check comes before the confirmation dialog, so offline users get the error
    /// at once. In that case the alert is fire-and-forget and the command ends without deleting.
    /// </summary>
    public ICommand DeleteSmartLink => _deleteSmartLink ??= new MvxAsyncCommand<HyperlinkViewModel>(async hyperlinkViewModel =>
    {
        if (!IsConnected)
        {
            Mvx.IoCProvider.Resolve<IAsyncAlert>()
                .ShowSystem(Localize("error"), Localize("edit_hyperlink_no_connection"), Localize("ok"))
                .FireAndForget();
            return;
        }

        // Answering no ends the command with nothing sent to the sync service.
        var shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_smartlink"),
            Localize("delete_smartlink_confirmation"), Localize("yes"), Localize("no"));
        if (!shouldContinue) return;

        try
        {
            // The SmartLinkDeleted message is published only after the sync service call returns.
            // If it throws, the catch shows a generic error and no message is published.
            await _smarlinkSyncService.DeleteSmartlink(hyperlinkViewModel.Hyperlink.Id);
            _messenger.Publish(new SmartLinkDeleted(this, hyperlinkViewModel.Hyperlink));
        }
        catch (Exception)
        {
            _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_delete_smartlink"), Localize("ok"))
                .FireAndForget();
        }
    });

    /// <summary>
    /// Setting the same hyperlink again makes SetProperty return false and send no notification.
    /// The else branch raises PropertyChanged anyway, so the view zooms again when the same
    /// hyperlink is requested twice.
    /// </summary>
    public HyperlinkViewModel? HyperlinkToZoomOn
    {
        get => _hyperlinkToZoomOn;
        set
        {
            if (!SetProperty(ref _hyperlinkToZoomOn, value))
            {
                RaisePropertyChanged();
            }
        }
    }

    public void ZoomOnHyperlink(HyperlinkViewModel hyperlink)
    {
        HyperlinkToZoomOn = hyperlink;
    }

    /// <summary>
    /// Returns early when already in the mode, which prevents a second temporary annotation.
    /// HyperlinkState is set to true just before AddAnnotation, so the tool state passed is always
    /// Selected.
    /// </summary>
    public void EnableCreateHyperlinkMode()
    {
        if (HyperlinkState) { return; }
        CloseOtherViews();

        HyperlinkState = true;
        ShowCreateHyperlinkToast();
        _annotationService.AddAnnotation(AnnotationType.Hyperlink,
            HyperlinkState ? AnnotationToolState.Selected : AnnotationToolState.Unselected);
        // The annotation taken as FocusedAnnotation is marked temporary, and its id is kept in
        // _tempHyperlinkAnnotationId. DisableCreateHyperlinkMode later either hands that id to
        // CreateHyperlink or removes the annotation.
        var annotation = _annotationService.FocusedAnnotation;
        annotation.HyperlinkInfo = new HyperlinkInfo();
        annotation.IsTemporary = true;
        _tempHyperlinkAnnotationId = annotation.Id;
    }

    public void DisableCreateHyperlinkMode(bool shouldSave)
    {
        if (!HyperlinkState) { return; }
        ShowToast = false;

        // Saving leaves the temporary annotation in place and opens the creation popover with its
        // id.
        if (shouldSave)
        {
            CreateHyperlink.ExecuteIfPossible(_tempHyperlinkAnnotationId);
        }
        else
        {
            // Remove temp annotation
            var annotation = _annotationService.FindAnnotation(_tempHyperlinkAnnotationId ?? Guid.Empty);
            // If the annotation no longer exists, nothing changes. If it is no longer temporary,
            // only the stored id is dropped and the annotation stays. A still-temporary annotation
            // has its flag cleared and is then removed.
            if (annotation != null)
            {
                if (!annotation.IsTemporary) { _tempHyperlinkAnnotationId = null; }
                else
                {
                    annotation.IsTemporary = false;
                    _annotationService.RemoveAnnotation(annotation);
                }
            }
        }
        HyperlinkState = false;
    }

    /// <summary>
    /// A no-op when the requested state matches MultiSelectState. The flag is updated only after
    /// the layout change has run.
    /// </summary>
    private void SetMultiSelectLayoutMode(bool isEnabled)
    {
        if (MultiSelectState == isEnabled) return;

        if (isEnabled)
        {
            EnableMultiSelectLayout();
        }
        else
        {
            DisableMultiSelectLayout();
        }

        MultiSelectState = isEnabled;
    }

    private void EnableMultiSelectLayout()
    {
        CloseOtherViews();
        ShowMultiSelectToast();
    }

    private void DisableMultiSelectLayout()
    {
        ShowToast = false;
    }

    /// <summary>
    /// Toggles between selecting and unselecting every annotation. Each branch flips
    /// CanSelectAllAnnotations and relabels the toast button to the opposite action.
    /// </summary>
    public void SelectUnselectAllMultiSelectMode()
    {
        if (CanSelectAllAnnotations)
        {
            _annotationService.SelectAllAnnotations();

            var service = Mvx.IoCProvider.Resolve<IContextMenuService>();
            service.Show(null);

            ToastPositiveText = Localize("multiselection_unselect_all");
            CanSelectAllAnnotations = false;
        }
        else
        {
            _annotationService.UnselectAllAnnotations();
            ToastPositiveText = Localize("multiselection_select_all");
            CanSelectAllAnnotations = true;
        }

        // Rebuilds the toast from the current selection count, so selecting all of 3 annotations
        // formats the toast with 3.
        ToastText = string.Format(Localize("toast_multi_select"), _annotationService.SelectedAnnotations.Count());
    }

    public void EnableCreateSmartLinkMode()
    {
        // Remembers whether hide-all was already on, so DisableCreateSmartLinkMode can restore it.
        // The null-forgiving operator assumes the HideAllAnnotations filter is always in the list.
        var annotationFilterHideAnnotation = _annotationService.AnnotationFilters.FirstOrDefault(f => f.FilterType == DocumentAnnotationFilter.HideAllAnnotations)!;
        _createSmartlinkHidAnnotations = annotationFilterHideAnnotation.Selected; 

        CloseOtherViews();
        InCreateSmartLinkMode = true;
        ShowCreateSmartLinkToast();

        _smartlinkCreatorAnnotation = _annotationService.AddAnnotation(AnnotationType.SmartLinkCreator, AnnotationToolState.Selected);
        // The creator is a 74 by 74 square centred on the viewer. For a centre of (500, 300), the
        // integer half-width 37 gives a top-left corner of (463, 263).
        const int annotationWidth = 74;
        var viewerCenter = _annotationManager.GetCenterOfDocumentViewer("Main");
        var x = viewerCenter.X - annotationWidth / 2;
        var y = viewerCenter.Y - annotationWidth / 2;
        _smartlinkCreatorAnnotation.AddResizeHandles(new Point(x, y));
        _smartlinkCreatorAnnotation.ResizeFromBottomRight(new LannoDor.Client.Entities.Annotations.Size(annotationWidth, annotationWidth));

        _annotationManager.Add([_smartlinkCreatorAnnotation],
            _smartlinkCreatorAnnotation.LayerId, true);

        // Hide-all is switched on while the creator is shown. The filter is applied with
        // isTemporary true.
        annotationFilterHideAnnotation.Selected = true;
        _annotationService.SetAnnotationDocumentFilters(false, isTemporary: true);

        // The creator passes through Unselected and ends in the Selected state.
        _smartlinkCreatorAnnotation.SetState(AnnotationState.Unselected);
        _smartlinkCreatorAnnotation.SetState(AnnotationState.Selected);

        ScrollToRect = _smartlinkCreatorAnnotation.BoundingBox / 2;

    }

    private void DisableCreateSmartLinkMode(bool shouldSave)
    {
        ShowToast = false;

        // On save, the new smart link copies the creator's bounding box as an ellipse with a fresh
        // Guid. It is added to HyperlinkViewModels as visible before CreateSmartLink opens.
        if (shouldSave)
        {
            var hyperlink = new HyperlinkViewModel(new ParsedHyperlink()
            {
                Id = Guid.NewGuid(),
                SourceDocumentId = DocumentItemViewModel.GetId(),
                HyperlinkType = HyperlinkType.SmartLink,
                Height = _smartlinkCreatorAnnotation!.BoundingBox.Height,
                Width = _smartlinkCreatorAnnotation.BoundingBox.Width,
                HyperlinkShape = HyperlinkShape.Ellipse,
                X = _smartlinkCreatorAnnotation.BoundingBox.Left,
                Y = _smartlinkCreatorAnnotation.BoundingBox.Top

            }, this){Hidden = false};

            HyperlinkViewModels.Add(hyperlink);
            CreateSmartLink.ExecuteIfPossible(hyperlink);
        }

        // Runs whether or not the link was saved. The saved branch reads the bounding box before
        // this removal, and the null-forgiving operator assumes EnableCreateSmartLinkMode ran
        // first.
        _annotationService.RemoveAnnotation(_smartlinkCreatorAnnotation!, true);
        _smartlinkCreatorAnnotation = null;

        // Restores hide-all to the value captured on entry, and passes its negation to the filter
        // refresh.
        var annotationFilterHideAnnotation = _annotationService.AnnotationFilters.FirstOrDefault(f => f.FilterType == DocumentAnnotationFilter.HideAllAnnotations)!;
        annotationFilterHideAnnotation.Selected = _createSmartlinkHidAnnotations;
        // Clearing hide-all again refreshes every layer.
        _annotationService.SetAnnotationDocumentFilters(!_createSmartlinkHidAnnotations, isTemporary: true);

        InCreateSmartLinkMode = false;
    }

    public void EnableAnnotationChangeLayerMode(object? originalView = null, bool publicLayersOnly = false)
    {
        // Records whether the layers panel was closed on entry. The panel is then left open if it
        // was already open, and DisableAnnotationChangeLayerMode closes it only when this mode
        // opened it.
        _shouldCloseManageLayers = !ManageLayersViewOpened;
        CloseOtherViewsExcept(exceptLayers: !_shouldCloseManageLayers);

        // Measuring is toggled off so its tools do not run alongside layer changes.
        if (MeasureState)
        {
            ToggleMeasure.ExecuteIfPossible();
        }

        foreach (var layer in _annotationService.AllLayers.Where(x => x.IsSelected)) // Deselect all layers
        {
            layer.IsSelected = false;
        }

        // publicLayersOnly chooses the edition mode that restricts the change to public layers.
        _annotationService.Mode = publicLayersOnly ? EditionMode.ChangingAnnotationPublicLayer : EditionMode.ChangingAnnotationLayer;
        if (_shouldCloseManageLayers)
        {
            ToggleManageLayers.ExecuteIfPossible(originalView);
        }

        // Only the multi-select layout is dropped here; MultiSelectState stays set, and
        // DisableAnnotationChangeLayerMode checks that flag to end multi-select in the service.
        if (MultiSelectState)
        {
            DisableMultiSelectLayout();
        }

        // The edition mode changed, so tool commands re-evaluate their CanExecute.
        RaiseAnnotationToolsCanExecuteChanged();
        RaiseMeasureToolsCanExecuteChanged();

        // Clear and reapply the filter
        AnnotationViewModels.ReplaceAll(_annotationService.TouchableAnnotations);

        ShowChangeAnnotationLayerToast();
        _annotationManager.RedrawAll("Main");

    }

    /// <summary>
    /// A null annotation is ignored. This variant always opens the layers panel and flags it to be
    /// closed on exit.
    /// </summary>
    public void EnableAnnotationLayerSelectionForAnnotation(AnnotationViewModel? annotation, object? originalView = null)
    {
        if (annotation == null) { return; }

        _shouldCloseManageLayers = true;
        CloseOtherViews();

        if (MeasureState)
        {
            ToggleMeasure.ExecuteIfPossible();
        }

        ToggleManageLayers.ExecuteIfPossible(originalView);

        if (MultiSelectState)
        {
            DisableMultiSelectLayout();
        }

        _annotationService.Mode = EditionMode.ChangingAnnotationLayer;

        RaiseAnnotationToolsCanExecuteChanged();
        RaiseMeasureToolsCanExecuteChanged();

        // Clear and reapply the filter
        AnnotationViewModels.ReplaceAll(_annotationService.TouchableAnnotations);
        _annotationManager.RedrawAll("Main");

        // Any earlier subscription is disposed first, so only one LayerId watcher exists. Changing
        // this annotation's LayerId ends the mode with saving, fire-and-forget.
        _selectedLayerChangedSubscription?.Dispose();
        _selectedLayerChangedSubscription = annotation.WeakSubscribe<Guid>(nameof(AnnotationViewModel.LayerId),
            (_, _) => DisableAnnotationChangeLayerMode(true).FireAndForget());
    }

    /// <summary>
    /// Mode, subscription and view model list are reset before the save or discard, and the view is
    /// redrawn last. The layers panel closes only if it is open and this mode opened it.
    /// </summary>
    public async Task DisableAnnotationChangeLayerMode(bool shouldSave)
    {
        if (MultiSelectState)
        {
             _annotationService.DisableMultiSelect(EditionMode.Edition);
        }

        ShowToast = false;

        _annotationService.Mode = EditionMode.Edition;
        _selectedLayerChangedSubscription?.Dispose();
        _selectedLayerChangedSubscription = null;

        RaiseAnnotationToolsCanExecuteChanged();
        RaiseMeasureToolsCanExecuteChanged();

        AnnotationViewModels.Clear();

        if (ManageLayersViewOpened && _shouldCloseManageLayers)
        {
            ToggleManageLayers.ExecuteIfPossible();
        }

        // Saving is awaited before the redraw; discarding is synchronous.
        if (shouldSave)
        {
            await _annotationService.SaveAnnotationLayerChanges();
        }
        else
        {
            _annotationService.DiscardAnnotationLayerChanges();
        }

        _annotationManager.RedrawAll("Main");
    }

    public bool IsFilterPopupVisible
    {
        get => _isFilterPopupVisible;
        set => SetProperty(ref _isFilterPopupVisible, value);
    }

    public bool IsSharePopupVisible
    {
        get => _isSharePopupVisible;
        set => SetProperty(ref _isSharePopupVisible, value);
    }

    /// <summary>
    /// Returns early while the share flag is set or no document is loaded, so a second tap does not
    /// open another popover.
    /// </summary>
    public ICommand ShowShare => _showShare ??= new MvxCommand<ShareParameters>(parameters =>
    {
        if (IsSharePopupVisible || DocumentItemViewModel?.Document == null) return;

        IsSharePopupVisible = true;

        ShowPopoverViewModel<ShareViewModel>(parameters.OriginatingView, new
        {
            currentViewFilePath = parameters.CurrentViewFilePath,
            fullSheetFilePath = parameters.FullSheetFilePath,
            sheetName = DocumentItemViewModel.ShareFileName,
            id = DocumentItemViewModel.Document.Id,
            page = CurrentPage,
            pageCount = DocumentItemViewModel.Document.PageCount
        });
    });

    /// <summary>
    /// Raises the dependent CanExecute changes on every set, even when the value is unchanged.
    /// </summary>
    public Document Document
    {
        get => _document;
        set
        {
            SetProperty(ref _document, value);
            RaiseAnnotationToolsCanExecuteChanged();
            ShowIssuesPhotoMenu.RaiseCanExecuteChanged();
        }
    }

    public Document GetDocument() => Document;

    /// <summary>
    /// Stores a new CancellationDisposable in _searchDisposable and returns its token. Disposing
    /// that CancellationDisposable cancels the token.
    /// </summary>
    private CancellationToken ResetDisposableForSearch()
    {
        var cancelDisposable = new CancellationDisposable();
        _searchDisposable.Disposable = cancelDisposable;

        return cancelDisposable.Token;
    }

    /// <summary>
    /// The query is read once up front, so later edits to SearchQuery start their own run instead
    /// of changing this one.
    /// </summary>
    private async Task UpdateSearchQuery()
    {
        try
        {
            var query = SearchQuery;
            var token = ResetDisposableForSearch();
            IEnumerable<SheetText>? results = null;
            IsSearchRunning = true;

            // An empty query or missing document leaves results null, so SearchResults is cleared.
            // Non-null results are ordered by page, then Y, then X, and a null service response
            // stays null.
            if (DocumentItemViewModel != null && !string.IsNullOrEmpty(query))
            {
                results = 
                    (await _searchService.SearchDocumentContent(DocumentItemViewModel.Document.ProjectId,
                        DocumentItemViewModel.Document.Id, query, token))
                    ?.OrderBy(t => t.PageIndex)
                    .ThenBy(t => t.Y)
                    .ThenBy(t => t.X);
            }

            // A cancelled search throws here instead of assigning stale results; the exception
            // propagates to the caller. IsSearchRunning is reset in the finally block in every
            // case.
            token.ThrowIfCancellationRequested();
            SearchResults = results;
        }
        finally
        {
            IsSearchRunning = false;
        }
    }

    /// <summary>
    /// Returns the 1-based position of the first result on pageIndex, or -1. For results on pages
    /// [0, 0, 2, 3], page 2 counts 2 earlier results, giving index 3, and element 2 is on page 2,
    /// so 3 is returned. Page 1 also gives index 3, but that element is on page 2, so -1.
    /// </summary>
    private int GetFirstSearchResultOnPage(int pageIndex)
    {
        var index = -1;

        if (SearchResults?.Any() == true)
        {
            index = SearchResults.Count(t => t.PageIndex < pageIndex) + 1;
        }

        // With no results, index stays -1 and ElementAtOrDefault(-2) yields null, so the method
        // returns -1.
        var firstResult = SearchResults?.ElementAtOrDefault(index - 1);

        if (firstResult?.PageIndex == pageIndex)
        {
            return index;
        }

        return -1;
    }

    private void SetNextSearchResultOrPage(int page)
    {
        var firstResultOnPage = GetFirstSearchResultOnPage(page);

        // Jumps to the page's first result unless it is already current. Otherwise, or when the
        // page has no results, it navigates to the page.
        if (firstResultOnPage >= 0 && SearchNavigation.CurrentResultIndex != firstResultOnPage)
        {
            SearchNavigation.CurrentResultIndex = firstResultOnPage;
        }
        else
        {
            MoveToPage.ExecuteAsyncIfPossible(page).FireAndForget();
        }
    }

    /// <summary>
    /// A disabled feature flag sets HasStackAgent to false without querying licensed modules. A
    /// null licence response also yields false.
    /// </summary>
    private async Task CheckStackAgentAvailability(Guid projectId, Guid organizationId)
    {
        var featureEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.StackAgent);
        if (!featureEnabled)
        {
            HasStackAgent = false;
            return;
        }
        
        var licensedModules = await _projectService.GetLicensedModules(projectId, organizationId, true);
        HasStackAgent = licensedModules?.ChatWithPlans ?? false;
    }

    public DisplayUnitType DisplayMeasureMode
    {
        get
        {
            return _displayMeasureMode;
        }
        set
        {
            SetProperty(ref _displayMeasureMode, value);
        }
    }

    public bool CalibrationMeasureState
    {
        get
        {
            return _calibrationMeasureState;
        }
        set
        {
            // Acts only on a real change. Turning it on opens the calibration popover and leaves
            // only the calibration tool selected. Turning it off ends calibration in the service,
            // closes the popover and unselects every tool.
            if (SetProperty(ref _calibrationMeasureState, value))
            {
                if (CalibrationMeasureState)
                {
                    ShowPopoverViewModel<Editor.CalibrationAndRatioViewModel>(context: Editor.CalibrationAndRatioViewModel.StaticContext);
                    UnselectAllAnnotationToolsExcept(AnnotationType.Calibration);
                }
                else
                {
                    // Stop the calibration process
                    _annotationService.IsCalibrating = false;
                    Close(Editor.CalibrationAndRatioViewModel.StaticContext);
                    UnselectAllAnnotationToolsExcept();
                }
            }
        }
    }

    public bool LineMeasureState
    {
        get
        {
            return _lineMeasureState;
        }
        set
        {
            SetProperty(ref _lineMeasureState, value);
        }
    }

    public bool AreaMeasureState
    {
        get
        {
            return _areaMeasureState;
        }
        set
        {
            SetProperty(ref _areaMeasureState, value);
        }
    }

    /// <summary>
    /// A selected measure annotation's ratio takes precedence over SelectedRatio, and the fallback
    /// is "1 : 1".
    /// </summary>
    public string SelectedRatioDisplay
    {
        get
        {
            if (_selectedMeasureAnnotRatio != null)
            {
                return _selectedMeasureAnnotRatio.DisplayIndice;
            }

            return SelectedRatio?.DisplayIndice ?? "1 : 1";
        }
    }

    public void RaiseSelectedRatioDisplayPropertyChanged()
    {
        RaisePropertyChanged(nameof(SelectedRatioDisplay));
    }

    /// <summary>
    /// Uses the same precedence as SelectedRatioDisplay and publishes nothing when neither ratio
    /// exists.
    /// </summary>
    private void PublishRatioSelectedMessage()
    {
        var ratio = _selectedMeasureAnnotRatio ?? SelectedRatio;

        if (ratio != null)
        {
            _messenger.Publish(new RatioSelectedMessage(this, ratio));
        }
    }

    /// <summary>
    /// Queried from the annotation service on every read, so it follows the current selection.
    /// </summary>
    private RatioModel? _selectedMeasureAnnotRatio => _annotationService.GetRatioModelIfMeasureAnnotationIsSelected();

    public RatioModel? SelectedRatio
    {
        get
        {
            return _selectedRatio;
        }
        // Assigns and notifies on every set, even for the same value. Dependent display properties
        // and measure tool CanExecute states are refreshed as well.
        set
        {
            _selectedRatio = value;

            RaisePropertyChanged(nameof(SelectedRatio));
            RaisePropertyChanged(() => DisplayMeasureMode);
            RaisePropertyChanged(() => SelectedRatioDisplay);
            RaiseMeasureToolsCanExecuteChanged();
        }
    }

    public bool MeasureGroupsState
    {
        get
        {
            return _measureGroupsState;
        }
        // Both branches run on every set, even when the value is unchanged. Turning it on
        // unselects every tool and opens the measure groups popover with the project users
        // serialized.
        set
        {
            if (value)
            {
                UnselectAllAnnotationToolsExcept();

                ShowPopoverViewModel<MeasureGroupsViewModel>(
                    parameterValuesObject: new
                    {
                        usersInProject = UsersInProject.Serialize()
                    }, context: MeasureGroupsViewModel.StaticContext);
            }
            else
            {
                Close(MeasureGroupsViewModel.StaticContext);
            }

            _measureGroupsState = value;
            RaisePropertyChanged();

            RaiseColorSelectionCanExecuteChanged();
        }
    }

    /// <summary>
    /// Refreshes CanExecute for all five measure-related commands after mode or ratio changes.
    /// </summary>
    protected override void RaiseMeasureToolsCanExecuteChanged()
    {
        ToggleCalibration.RaiseCanExecuteChanged();
        ToggleLineMeasure.RaiseCanExecuteChanged();
        ToggleAreaMeasure.RaiseCanExecuteChanged();
        ToggleDisplayMeasure.RaiseCanExecuteChanged();
        ToggleMeasureGroupsCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Enabled only when a positive calibration ratio exists and the service is in plain edition
    /// mode, so it is unavailable during layer-change modes.
    /// </summary>
    public IMvxCommand ToggleDisplayMeasure =>
        _toggleDisplayMeasure ??= new MvxCommand(OnToggleDisplayMeasure, () =>
            _annotationService.CurrentCalibrationRatio > 0 && _annotationService.Mode == EditionMode.Edition);
}
