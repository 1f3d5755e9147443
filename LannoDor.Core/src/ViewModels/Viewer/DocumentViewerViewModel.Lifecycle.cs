/*
 * Runs the document viewer's lifecycle. Prepare stores the navigation parameters and starts the
 * first load, except on iOS, where ViewAppeared starts it once. ViewWillAppear wires messenger
 * handlers, and ViewWillDisappear and ViewClosed cancel the pending load, sync annotations, close
 * the session and unwire them. LoadDocument shares one serial disposable across calls, so each new
 * load cancels the previous one before fetching the document, search state, feature flags and
 * thumbnail URL and then running the heavy load on the thread pool. The calibration setters push
 * the ratio and unit onto the open document, its browse-list entry and, when asked, the document
 * service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using Newtonsoft.Json;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Agent;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Editor;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel : BaseViewerViewModel, IPreventCloseAllPopups, ICurrentDocumentProvider, IMvxViewModel<DocumentViewerNavModel>, IDocumentRevisionViewModel
{
    /// <summary>
    /// Only stores state and triggers work; a missing page number falls back to page 1, and the
    /// search context decides both the search query restored later and the back button label.
    /// </summary>
    public void Prepare(DocumentViewerNavModel parameter)
    {
        _initialDocumentId = parameter.DocumentId;
        _initialPageNumber = parameter.PageNumber ?? 1;
        _initialScrollToX = parameter.ScrollToX;
        _initialScrollToY = parameter.ScrollToY;
        
        var searchContext = parameter.SearchContext;
        
        RaisePropertyChanged(() => HyperlinkViewModels);
        RaisePropertyChanged(() => PotentialHyperlinkViewModels);
        RaisePropertyChanged(() => AnnotationViewModels);
        
        // Computes ContextDocumentIndex from the browse list before any load so previous and next
        // navigation is available immediately.
        GetSurroundingDocuments(_initialDocumentId);
        // Must be assigned before the load below starts, because LoadDocument passes it to
        // InitSearchRelatedPropertiesAsync.
        _lastSearchContext = searchContext;
        // On iOS the first load is deferred to ViewAppeared instead of being started here.
        if (!DeviceInfo.IsIos())
        {
            LoadDocument(_initialDocumentId, _initialPageNumber, isFirstLaunch: true).FireAndForget();
        }
        BackText = string.IsNullOrEmpty(searchContext) ? Localize("back") : Localize("search_results");
    }
    
    /// <summary>
    /// Guards the iOS first load so that later appearances of the view do not load the initial
    /// document again.
    /// </summary>
    private bool _initialLoadStarted;

    public override void ViewAppeared()
    {
        base.ViewAppeared();
        if (DeviceInfo.IsIos() && !_initialLoadStarted)
        {
            _initialLoadStarted = true;
            LoadDocument(_initialDocumentId, _initialPageNumber, isFirstLaunch: true).FireAndForget();
        }
    }
    
    public override async Task Initialize()
    {
        await base.Initialize();
        await InitAnnotationHistory();
    }
    
    public override void Start()
    {
        base.Start();
        
        // Weak subscription to search result navigation; it is registered in Subscriptions so it
        // is disposed with the view model's other subscriptions.
        _searchNavigationSubscription = SearchNavigation
            .WeakSubscribe<SearchNavigationViewModel, SheetText>(nameof(SearchNavigation.NavigateToResultRequested),
                (sender, args) =>
                {
                    if (args is not null)
                    {
                        // The page change is awaited before ScrollToRect is set, so the rectangle
                        // refers to the page that is showing.
                        Task.Run(async () =>
                        {
                            if (args.PageIndex != CurrentPage)
                            {
                                await MoveToPage.ExecuteAsyncIfPossible(args.PageIndex);
                            }

                            // Search result coordinates are fractions of the page, scaled by the
                            // document size; the third and fourth values are far edges, not sizes.
                            // Example: X=0.25, Width=0.5 on a 2000-wide document gives 500 and
                            // 1500.
                            ScrollToRect = new Rectangle((int)(args.X * DocumentItemViewModel.Document.Width),
                                (int)(args.Y * DocumentItemViewModel.Document.Height),
                                (int)((args.X + args.Width) *
                                      DocumentItemViewModel.Document.Width),
                                (int)((args.Y + args.Height) * DocumentItemViewModel.Document.Height));
                        });
                    }
                });
        _searchNavigationSubscription.DisposeWith(Subscriptions);
    }

    /// <summary>
    /// The top bar is hidden while measuring or counting.
    /// </summary>
    public bool IsTopBarVisible => !MeasureState &&
                                   !IsCountMode;

    /// <summary>
    /// Search is active only when the project allows text indexing and the document has saved,
    /// extracted text with at least one word. The placeholder follows that order: indexing
    /// disabled, then search ready, then saved text with zero words, otherwise text not indexed,
    /// with short variants on phones. The search context becomes the query only when search is
    /// active.
    /// </summary>
    private async Task InitSearchRelatedPropertiesAsync(string? searchContext, Document document)
    {
        var canIndexText = await _sheetTextService.CanIndexSheetText(document.ProjectId);
        DocumentSearchActive = canIndexText && document.IsTextSaved && document.TextExtracted && document.NumberOfWords > 0;

        SearchBoxPlaceholderText = !canIndexText
            ? Localize(DeviceInfo.FormFactor == FormFactor.Phone ? "search_disabled_short" : "search_disabled")
            : DocumentSearchActive
                ? Localize(DeviceInfo.FormFactor == FormFactor.Phone ? "type_to_search_short" : "type_to_search")
                : document is {IsTextSaved: true, NumberOfWords: 0}
                    ? Localize(DeviceInfo.FormFactor == FormFactor.Phone ? "no_indexable_text_short" : "no_indexable_text")
                    : Localize(DeviceInfo.FormFactor == FormFactor.Phone ? "file_text_not_indexed_short" : "file_text_not_indexed");
        if (DocumentSearchActive)
        {
            SearchQuery = searchContext;
        }
        else
        {
            SearchQuery = null;
        }
    }

    /// <summary>
    /// Does nothing unless the view is in multi-select state and the annotation service is in
    /// multiple selection mode. When every selectable annotation is selected the toast offers
    /// unselect all, otherwise select all; with 5 selectable, a count of 5 shows unselect all and a
    /// count of 3 shows select all.
    /// </summary>
    private void UpdateSelectedAnnotationsCount(int count)
    {
        if (!MultiSelectState)
        {
            return;
        }

        if (_annotationService.Mode != EditionMode.MultipleSelection)
        {
            return;
        }

        if (_annotationService.SelectableAnnotationsCount is var selectableCount && selectableCount == count)
        {
            ToastPositiveText = Localize("multiselection_unselect_all");
            CanSelectAllAnnotations = false;
        }
        else
        {
            ToastPositiveText = Localize("multiselection_select_all");
            CanSelectAllAnnotations = true;
        }

        ToastText = string.Format(Localize("toast_multi_select"), count);
    }
    

    /// <summary>
    /// Emits the flag's current value first and then live changes; Concat subscribes to
    /// ObserveFeature only after the initial lookup completes, and DistinctUntilChanged drops
    /// repeated values.
    /// </summary>
    private static IObservable<bool> ObserveFlag(IFeatureService featureService, FeatureFlags flag) =>
        Observable.FromAsync(() => featureService.IsFeatureEnabled(flag))
            .Concat(featureService.ObserveFeature(flag))
            .DistinctUntilChanged();

    #region Annotation settings

    protected override bool KeepSelectionOnColorChange => _isCustomMarkupColorsEnabled;

    /// <summary>
    /// Only in edition mode, and only for a single selected, editable annotation, does the
    /// selection's style become the current tool style; multi-selection leaves the style unchanged.
    /// </summary>
    private void OnAnnotationSelectionChanged(AnnotationViewModel[] selection)
    {
        if (_annotationService.Mode != EditionMode.Edition)
        {
            return;
        }

        if (selection.Length == 1 &&
            selection[0].State == AnnotationState.Selected &&
            selection[0].CanEdit)
        {
            _annotationService.SetSelectedStyleFrom(selection[0], _isCustomMarkupColorsEnabled,
                IsLineStyleButtonVisible);
        }
    }


    #endregion

    /// <summary>
    /// Refreshes everything that depends on the selected measure's ratio: color command
    /// availability, the ratio display, subscribers of the ratio message and the measure color.
    /// </summary>
    private void OnMeasureAnnotationSelected()
    {
        RaiseColorSelectionCanExecuteChanged();
        RaisePropertyChanged(() => SelectedRatioDisplay);
        PublishRatioSelectedMessage();
        UpdateSelectedMeasureColor();
    }
    
    /// <summary>
    /// Messages for other documents are ignored. A matching link is replaced by a new view model
    /// built from the updated data, which is appended rather than put back at its old position. A
    /// link that was not already listed is not added, and the link is dropped from the potential
    /// links list.
    /// </summary>
    private void HandleSmartLinkUpdated(SmartLinkUpdated message)
    {
        if (message.UpdatedHyperlink.SourceDocumentId != DocumentItemViewModel.Document.Id)
        {
            return;
        }
        
        HyperlinkViewModel? viewModel = HyperlinkViewModels.FirstOrDefault(x => x.Hyperlink.Id == message.UpdatedHyperlink.Id);
        if (viewModel is not null)
        {
            HyperlinkViewModels.Remove(viewModel);
            HyperlinkViewModels.Add(new HyperlinkViewModel(message.UpdatedHyperlink, this));
        }
        
        HyperlinkViewModel? hyperlinkViewModel = PotentialHyperlinkViewModels.FirstOrDefault(x => x.Hyperlink.Id == message.UpdatedHyperlink.Id);
        if (hyperlinkViewModel is not null)
        {
            PotentialHyperlinkViewModels.Remove(hyperlinkViewModel);
        }
        
        if (message.ShowCreatedToast)
        {
            ShowSmartLinkCreatedToast().FireAndForget();
        }
    }

    /// <summary>
    /// Removes the deleted link from both the confirmed and potential lists, then shows a toast
    /// only if the message asks for one.
    /// </summary>
    private void HandleSmartLinkDeleted(SmartLinkDeleted message)
    {
        if (message.DeletedHyperlink.SourceDocumentId != DocumentItemViewModel.Document.Id)
        {
            return;
        }
        
        HyperlinkViewModel? viewModel = HyperlinkViewModels.FirstOrDefault(x => x.Hyperlink.Id == message.DeletedHyperlink.Id);
        
        if (viewModel is not null)
        {
            HyperlinkViewModels.Remove(viewModel);
        }
        
        viewModel = PotentialHyperlinkViewModels.FirstOrDefault(x => x.Hyperlink.Id == message.DeletedHyperlink.Id);
        
        if (viewModel is not null)
        {
            PotentialHyperlinkViewModels.Remove(viewModel);
        }
        
        if (message.ShowToast)
        {
            ShowSmartLinkDeletedToast().FireAndForget();
        }
    }
    
    /// <summary>
    /// Only shows a toast; the hyperlink lists are not touched here.
    /// </summary>
    private void HandleHyperlinkDeleted(HyperlinkDeleted message)
    {
        if (message.DeletedHyperlink.DocumentId != DocumentItemViewModel.Document.Id)
        {
            return;
        }
        
        ShowHyperlinkDeletedToast().FireAndForget();
    }

    /// <summary>
    /// Loads requested through the messenger always reset the image URL and zoom scale and are
    /// never treated as a first launch.
    /// </summary>
    private void HandleLoadDocument(LoadDocumentMessage message)
    {
        LoadDocument(message.DocumentId, message.Page, true, true, isFirstLaunch:false).FireAndForget();
    }

    /// <summary>
    /// The context list holds the IDs of browse items the viewer supports, in browse order; IndexOf
    /// returns -1 when the current document is not among them.
    /// </summary>
    private void GetSurroundingDocuments(Guid currentDocumentId)
    {
        // Get all document ids from project browse service
        var allDocumentIds = _projectBrowseService.GetObservableItems()
            .OfType<DocumentItemViewModel>()
            .Where(d => d.IsViewerSupported)
            .Select(x => x.GetId())
            .ToList();

        _contextDocumentIds = allDocumentIds;
        ContextDocumentIndex = _contextDocumentIds.IndexOf(currentDocumentId);
    }

    /// <summary>
    /// Existing subscriptions are removed first, so repeated appearances do not register the same
    /// handlers twice.
    /// </summary>
    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        if (!isFirstTime)
        {
            IsViewerVisible = true;
        }
        UnsubscribeToMessages();
        _smartLinkUpdatedToken = _messenger.Subscribe<SmartLinkUpdated>(HandleSmartLinkUpdated);
        _smartLinkDeletedToken = _messenger.Subscribe<SmartLinkDeleted>(HandleSmartLinkDeleted);
        _hyperlinkDeletedToken = _messenger.Subscribe<HyperlinkDeleted>(HandleHyperlinkDeleted);
        _loadDocumentToken = _messenger.Subscribe<LoadDocumentMessage>(HandleLoadDocument);
    }

    /// <summary>
    /// Clearing the serial disposable disposes the pending load's CancellationDisposable, which
    /// cancels its token so LoadDocument stops at its next check.
    /// </summary>
    public override void ViewWillDisappear()
    {
        _loadDocumentDisposable.Disposable = null;
        _annotationService.UnselectAnnotationTools();
        _annotationService.SyncUp().FireAndForget();
        if (InCreateSmartLinkMode)
        {
            DisableCreateSmartLinkMode(false);
        }

        if (DeviceInfo.FormFactor != FormFactor.Phone)
        {
            CloseOtherViews();
        }

        base.ViewWillDisappear();
    }
    

    /// <summary>
    /// The session is closed only when a document was loaded.
    /// </summary>
    public override void ViewClosed()
    {
        if (Document != null)
        {
            _sessionService.CloseSession(Document.Id).FireAndForget();
        }
        UnsubscribeToMessages();
    }
    
    /// <summary>
    /// Each token is cleared after unsubscribing, so calling this again, as ViewWillAppear does,
    /// unsubscribes nothing twice.
    /// </summary>
    private void UnsubscribeToMessages()
    {
        if (_smartLinkUpdatedToken is not null)
        {
            _messenger.Unsubscribe<SmartLinkUpdated>(_smartLinkUpdatedToken);
            _smartLinkUpdatedToken = null;
        }
        if (_smartLinkDeletedToken is not null)
        {
            _messenger.Unsubscribe<SmartLinkDeleted>(_smartLinkDeletedToken);
            _smartLinkDeletedToken = null;
        }
        if (_hyperlinkDeletedToken is not null)
        {
            _messenger.Unsubscribe<HyperlinkDeleted>(_hyperlinkDeletedToken);
            _hyperlinkDeletedToken = null;
        }
        if (_loadDocumentToken is not null)
        {
            _messenger.Unsubscribe<LoadDocumentMessage>(_loadDocumentToken);
            _loadDocumentToken = null;
        }
    }

    public override void CloseOtherViews()
    {
        CloseOtherViewsExcept(false);
    }

    /// <summary>
    /// Closes each open panel by running its toggle command, so the panel's own state handling runs
    /// as if the user had closed it.
    /// </summary>
    public void CloseOtherViewsExcept(bool exceptLayers)
    {
        base.CloseOtherViews();
        if (RecentDocumentsViewModel.RecentlyViewedVisible)
        {
            RecentDocumentsViewModel.ToggleRecentlyViewed.ExecuteIfPossible();
        }

        // NB: exceptLayers is used to keep the ManageLayersView and its toggle button visible
        // when calling OpenComment and similar actions from the ManageLayerViewModel
        if (ManageLayersViewOpened && !exceptLayers)
        {
            ToggleManageLayers.ExecuteIfPossible();
        }

        if (PotentialSmartLinksViewOpened)
        {
            TogglePotentialSmartLinks.ExecuteIfPossible();
        }

        if (_selectSmartLinkOptionOpened)
        {
            ToggleSelectSmartLinkOption.Execute();
        }

        if (IsCompareSelectionVisible)
        {
            ToggleCompareSelection.ExecuteIfPossible();
        }

        CloseOtherSidebarViews();
    }

    /// <summary>
    /// Closes the stamp picker, measure groups and pin menu if they are open.
    /// </summary>
    private void CloseOtherSidebarViews()
    {
        if (SelectStampViewOpened)
        {
            ToggleSelectStampCommand.ExecuteIfPossible();
        }

        if (MeasureGroupsState)
        {
            ToggleMeasureGroupsCommand.ExecuteIfPossible();
        }
        

        if (PinMenuViewOpened)
        {
            ClosePinMenu();
        }
    }

    #region Stack Agent

    public bool HasStackAgent
    {
        get => _hasStackAgent;
        private set => SetProperty(ref _hasStackAgent, value);
    }

    /// <summary>
    /// The command is created once on first access and does nothing when no project is set.
    /// </summary>
    public ICommand OpenStackAgentCommand =>
        _openStackAgentCommand ??= new MvxCommand(() =>
        {
            if (_project is null)
                return;
            ShowViewModel<AgentViewModel, AgentNavModel>(new AgentNavModel()
            {
                ProjectId = _project.Id
            });
        });

    #endregion


    /// <summary>
    /// The ratio is normalised first and the change check uses the normalised value. It is written
    /// to the open document and to the matching browse-list item so both agree, with the unit type
    /// falling back to its default when the ratio is null. The service is called only when save is
    /// set and the ratio actually changed, and picking from the list ends calibration measuring.
    /// </summary>
    public void SetSelectedRatio(RatioModel? ratio, bool fromList = false, bool save = false)
    {
        ShowToast = false;
        ratio = RatioModel.NullifyRatioIfInvalid(ratio);
        var hasChanged = SelectedRatio != ratio;
        SelectedRatio = ratio;
        DocumentItemViewModel.Document.CalibrationRatio = ratio?.Ratio;
        DocumentItemViewModel.Document.CalibrationUnitType = ratio?.UnitType ?? default;
        if (fromList)
        {
            CalibrationMeasureState = false;
        }

        if (save & hasChanged)
        {
            var type = ratio == null ? default : ratio.UnitType;
            _documentService
                .UpdateCalibration(DocumentItemViewModel.GetId(), ratio?.Ratio, type)
                .FireAndForget();
        }

        RaisePropertyChanged(() => DisplayMeasureMode);
        var item = _projectBrowseService.GetObservableItems().OfType<DocumentItemViewModel>()
            .FirstOrDefault(x => x.GetId() == DocumentItemViewModel.GetId());
        if (item is not null)
        {
            item.Document.CalibrationRatio = ratio?.Ratio;
            item.Document.CalibrationUnitType = ratio?.UnitType ?? default;
        }
    }

    /// <summary>
    /// Does nothing without a selected ratio. Only Mm and Inch change DisplayMeasureMode; any other
    /// unit leaves it as it was, but the current mode is still written to the document and saved
    /// when requested.
    /// </summary>
    public void SetSelectedUnitType(UnitType measureUnitType, bool save = false)
    {
        if (SelectedRatio == null)
            return;

        SelectedRatio.UnitType = measureUnitType;

        switch (measureUnitType)
        {
            case UnitType.Mm:
                DisplayMeasureMode = DisplayUnitType.Mm;
                break;
            case UnitType.Inch:
                DisplayMeasureMode = DisplayUnitType.Inch;
                break;
        }
        DocumentItemViewModel.Document.MeasureUnitType = DisplayMeasureMode;
        if (save)
        {
            _documentService.UpdateMeasureUnitType(DocumentItemViewModel.GetId(), DisplayMeasureMode).FireAndForget();    
        }
    }

    /// <summary>
    /// If the document is already in the context list, only the index is updated. Otherwise the
    /// list is rebuilt from the parent folder's documents, or the project's if there is no folder,
    /// sorted by the project's order patterns. Documents are matched by revision root: RevisionOf,
    /// or the document's own ID. If B is a revision of A and A is listed, A's position is used;
    /// with no match the index is 0.
    /// </summary>
    private async Task UpdateSurroundingDocumentsIfNeeded(Document document)
    {
        if (_contextDocumentIds.Contains(document.Id))
        {
            ContextDocumentIndex = _contextDocumentIds.IndexOf(document.Id);
            return;
        }

        List<Document> surroundingDocuments;
        if (document.ParentFolderId is not null)
        {
            FolderFull folder = await _folderService.GetFolder(document.ParentFolderId.Value, true);
            surroundingDocuments = folder.Documents!;
        }
        else
        {
            ProjectFull project = await _projectService.GetProject(document.ProjectId, true);
            surroundingDocuments = project.Documents!;
        }

        var contextDocuments = surroundingDocuments.SortByPatternsAndName(d => d.Name, _project.DocumentOrderPatterns).ToList();
        var matchingDocumentInContext = contextDocuments.FirstOrDefault(x =>
            x.RevisionOf.GetValueOrDefault(x.Id) == document.RevisionOf.GetValueOrDefault(document.Id));

        _contextDocumentIds = contextDocuments.Select(x => x.Id).ToList();
        ContextDocumentIndex = matchingDocumentInContext != null ? _contextDocumentIds.IndexOf(matchingDocumentInContext.Id) : 0;
    }
    
    /// <summary>
    /// Each call replaces the serial disposable, cancelling any earlier load, and checks the token
    /// after each await. A superseded load ends with OperationCanceledException, which its
    /// fire-and-forget callers do not observe.
    /// </summary>
    public async Task LoadDocument(Guid documentId, int page = 1, bool resetImageUrl = false, bool shouldResetZoomScale = false, bool isFirstLaunch = false, bool skipUpdateSurroundings = false)
    {
        var previousDocumentId = Document?.Id;
        var cancellationDisposable = new CancellationDisposable();
        var token = cancellationDisposable.Token;
        _loadDocumentDisposable.Disposable = cancellationDisposable;
        
        
        await ResetContextForDocument(documentId);
        token.ThrowIfCancellationRequested();
        
        Logger.Log(LogLevel.Info, $"LoadDocument - Attempting to load document - DocumentId: {documentId}, PreviousDocumentId: {previousDocumentId}, IsFirstLaunch: {isFirstLaunch}");
        Logger.Log(LogLevel.Info, $"LoadDocument - Current state before GetDocument - ProjectId: {_project?.Id}, IsConnected: {_connectivityService?.IsConnected}, LastSearchContext: {_lastSearchContext}");
        Document = await _documentService.GetDocument(documentId);
        token.ThrowIfCancellationRequested();
        Logger.Log(LogLevel.Info, $"LoadDocument - GetDocument completed - Document is null: {Document == null}, DocumentId requested: {documentId}");
        
        // A null document counts as access denied, whether or not the viewer was opened from
        // search results.
        if (Document == null)
        {
            Logger.Log(LogLevel.Info, $"Document access denied - DocumentId: {documentId}, Document is null: {Document == null}, LastSearchContext is null: {_lastSearchContext == null}");
            Logger.Log(LogLevel.Info, $"Document access denied - Current context - ProjectId: {_project?.Id}, ProjectName: {_project?.Name}, AccountId: {CurrentAccount?.Id}");
            Logger.Log(LogLevel.Info, $"Document access denied - Connectivity status: IsConnected: {_connectivityService?.IsConnected}");

            // The browse context reload runs while the alert is shown. If the reload fails,
            // navigation returns to Home with the stack cleared, and the viewer closes in either
            // case.
            var reloadTask = _projectBrowseService.ReloadCurrentContext();
            await AsyncAlert.ShowSystem(Localize("unauthorized_title"), Localize("document_restricted"), Localize("ok"));
            await reloadTask.ContinueWith(rt =>
            {
                if (rt.IsFaulted)
                {
                    ShowViewModelAndClearTop<HomeViewModel>();
                }
            });
            Close();
            return;
        }

        token.ThrowIfCancellationRequested();
        // Search state is rebuilt only when a different document is loaded, so reloading the same
        // document keeps the current query.
        if (previousDocumentId != documentId)
        {
            await InitSearchRelatedPropertiesAsync(_lastSearchContext, Document);
            token.ThrowIfCancellationRequested();
        }
        
        IsWorkflowPinsEnabled = await _deviceInfo.SupportsWorkflowPins(_featureService);
        await LoadLineStyleFeature(_featureService);
        
        _documentOrientationService.SetCurrentDocumentRotation(Document.Rotation);
        
        var storageUri = await _projectService.GetStorageUri(Document.ProjectId);
        token.ThrowIfCancellationRequested();
        
        // The thumbnail for the requested page is kept as a fallback image URL.
        _fallbackImageUrl = Document.GetDocumentThumbnailUrl(storageUri, page, 0);

        // The heavy load runs on the thread pool and is wrapped in Safe; cancellation inside it is
        // handled there through the shared token.
        await Task.Run(async () =>
        {
            Logger.Log(LogLevel.Info, $"LoadDocument - InnerLoadDocument - Document is null: {Document == null}, DocumentId requested: {documentId}");
            await InnerLoadDocument(Document, page, token, isFirstLaunch, resetImageUrl, shouldResetZoomScale, skipUpdateSurroundings).Safe();
        });

        // Only the first launch uses the navigation scroll position. It is halved, then a 100-unit
        // square is centred on it: X=1000, Y=600 gives 450, 250, 550, 350. The values are then
        // cleared so later loads do not scroll there again.
        if (isFirstLaunch && _initialScrollToX.HasValue && _initialScrollToY.HasValue)
        {
            var scale = 2;
            var x = _initialScrollToX.Value / scale;
            var y = _initialScrollToY.Value / scale;
            var pinSize = 100;
            ScrollToRect = new Rectangle(x - (pinSize / 2), y - (pinSize / 2), x + pinSize / 2, y + pinSize / 2);
            _initialScrollToX = default;
            _initialScrollToY = default;
        }
    }
}
