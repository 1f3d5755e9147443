/*
 * Drives the document viewer's filter popover, which switches between annotation, issue, takeoff
 * and workflow pin filter panes. Annotation toggles are applied through the annotation service and
 * persisted through the issues filter service, issue filtering comes from the base class, and
 * takeoff and workflow pin filtering go to two child view models built in the constructor. Badge
 * counts arrive as observable streams from the filter services. The active pane is tracked both in
 * ActiveFiltersView and in the services' active flags, which CloseCommand reads to choose between
 * stepping back and closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Takeoffs;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Takeoffs;
using LannoDor.Core.ViewModels.Workflows;
using Window = global::Models.Navigation.LegacyNavigationModel;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class DocumentViewerFilterViewModel : IssuesFilterViewModel, IHasCallingViewModel<DocumentViewerViewModel>
{
    private DocumentViewerViewModel? _callingViewModel;
    private FiltersView _activeFiltersView = FiltersView.Annotation;
    /// <summary>
    /// Badge counts, fed by the filter service streams subscribed in the constructor.
    /// </summary>
    private int _nbIssuesFilters;
    private int _nbTakeoffFilters;
    private int _nbWorkflowPinFilters;
    private readonly SerialDisposable _assigneeSubscription;
    private readonly ITakeoffFilterService _takeoffFilterService;
    private readonly IWorkflowPinFilterService _workflowPinFilterService;

    public DocumentViewerFilterViewModel(IAnnotationService annotationService,
        IssuesFilterService issuesFilterService,
        IssueTrackingService issueTrackingService,
        ISmartPathService smartPathService,
        ITakeoffFilterService takeoffFilterService,
        IWorkflowPinFilterService workflowPinFilterService,
        IWorkflowService workflowService,
        IProjectService projectService,
        IAccountService accountService
    ) : base(issueTrackingService, issuesFilterService, annotationService)
    {
        _takeoffFilterService = takeoffFilterService;
        _workflowPinFilterService = workflowPinFilterService;
        // Tied to Subscriptions, so it is disposed together with the view model's other
        // subscriptions.
        _assigneeSubscription = new SerialDisposable();
        _assigneeSubscription.DisposeWith(Subscriptions);

        // Merges the selection streams of the items in AnnotationFilters at construction time, so
        // a selection change on any of them re-raises NbSelectedAnnotationFilters.
        var subscriptions = AnnotationFilters.Select(x => x.SelectedChanged());
        this.Observe(
            subscriptions.Merge(),
            _ => UpdateNbSelected()
        );

        // Observe issues filters for Document
        this.Observe(issuesFilterService.GetAndObserveNbIssuesFiltersForDocument(), nbIssuesFilters =>
        {
            NbIssuesFilters = nbIssuesFilters;
        });

        // Observe Takeoff filters
        this.Observe(_takeoffFilterService.GetAndObserveNbTakeoffFilters(), nbTakeoffFilters =>
        {
            NbTakeoffFilters = nbTakeoffFilters;
        });

        // Observe WorkflowPin filters
        this.Observe(_workflowPinFilterService.GetAndObserveNbWorkflowPinFilters(), nbWorkflowPinFilters =>
        {
            NbWorkflowPinFilters = nbWorkflowPinFilters;
        });
        
        // Clears the three sub-filter flags before the first property refresh, so
        // IssueFilterActive, TakeoffFilterActive and WorkflowPinFilterActive start false and the
        // button reads close.
        IssuesFilterService.IssueFilterActive = false;
        _takeoffFilterService.TakeoffFiltersActive = false;
        _workflowPinFilterService.WorkflowPinFiltersActive = false;
        RefreshIssueFilterProperties();

        // The child view models are created after that refresh; DocumentFilterTitle and
        // WorkflowPinFiltersCount read them through null-conditional access.
        TakeoffsFilterViewModel =
            new TakeoffsFilterViewModel(_takeoffFilterService, AnnotationService, smartPathService);
        WorkflowPinFilterViewModel = new WorkflowPinFilterViewModel(_workflowPinFilterService, workflowService,
            projectService, AnnotationService, accountService);

        // Observe TakeoffsFilterViewModel ActiveView to refresh filter property/button label
        this.Observe(TakeoffsFilterViewModel.GetAndObserveActiveView(), IdView =>
        {
            RefreshIssueFilterProperties();

        });
        // A change in the workflow pin child's active view likewise refreshes the title, the close
        // label and the counts.
        this.Observe(WorkflowPinFilterViewModel.GetAndObserveActiveView(), IdView =>
        {
            RefreshIssueFilterProperties();

        });
    }

    public override void Prepare(Window parameter)
    {
        // Reads projectId from the navigation parameter, converting it with SafeToGuid, then
        // passes the same parameter to both children.
        ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
        TakeoffsFilterViewModel.Prepare(parameter);
        WorkflowPinFilterViewModel.Prepare(parameter);
    }

    public override void Start()
    {
        base.Start();

        // Re-announces AnnotationFilters after the base start, so bindings read the list from the
        // service again.
        RaisePropertyChanged(() => AnnotationFilters);
    }

    public override void ViewWillDisappear()
    {
        // Tells the opening viewer the popup is hidden before the base teardown runs.
        CallingViewModel.IsFilterPopupVisible = false;
        base.ViewWillDisappear();
    }

    public DocumentViewerViewModel? CallingViewModel
    {
        get => _callingViewModel;
        set
        {
            _callingViewModel = value;
            // The calling view model is the source of IsWorkflowPinsEnabled, so that property is
            // re-raised here; the returned task is not awaited.
            this.RaisePropertyChanged(nameof(IsWorkflowPinsEnabled)).FireAndForget();
        }
    }

    public bool IsWorkflowPinsEnabled => CallingViewModel?.IsWorkflowPinsEnabled ?? false;

    public ICommand AnnotationSelected => _annotationSelected ??= new MvxAsyncCommand<DocumentAnnotationFilterItemViewModel>(async item =>
    {
        // Toggles first, so the branch below sees the new state.
        item.Selected = !item.Selected;

        // Selecting hide-all disables and deselects hide-all-except-mine. Deselecting hide-all
        // enables it again but keeps its selection, which is false after the earlier hide-all.
        // First throws if there is no HideAllExceptMine item.
        if (item.FilterType == DocumentAnnotationFilter.HideAllAnnotations)
        {
            var hideAllExceptMine = AnnotationFilters.First(a => a.FilterType == DocumentAnnotationFilter.HideAllExceptMine);
            hideAllExceptMine.Enabled = !item.Selected;
            hideAllExceptMine.Selected = !item.Selected && hideAllExceptMine.Selected;
        }

        // Pushes false onto the issue filter active stream before the change is applied.
        IssuesFilterService.IssueFilterIsActive.OnNext(false);

        await RaisePropertyChanged(() => NbSelectedAnnotationFilters);

        // Applies the new selection, then persists the service's hide-all and hide-all-except-mine
        // flags for the current project, read after that apply.
        AnnotationService.SetDocumentFilters(true);

        await IssuesFilterService.PersistFilters(ProjectId, AnnotationService.AnnotationFilterHideAll, AnnotationService.AnnotationFilterHideAllExceptMine);
    });

    public ICommand ClearAllFiltersCommand => _clearAllFiltersCommand ??= new MvxAsyncCommand(async () =>
    {
        var hideAllExceptMine = AnnotationFilters.First(a => a.FilterType == DocumentAnnotationFilter.HideAllExceptMine);
        // Enabled again first, because ClearAllFilters sets Selected directly and skips the enable
        // logic in AnnotationSelected.
        hideAllExceptMine.Enabled = true;
        await ClearAllFilters();
    });

    public ICommand CloseCommand => _closeCommand ??= new MvxCommand<DocumentViewerFilterViewModel>(documentViewerFilterViewModel =>
    {
        // When on issue filter with sub filters, it will bring back to entry list of filters
        // When not on a sub issue (Assignees, Status...) will close the panel
        if (IssuesFilterService.IssueFilterActive)
        {
            CloseFilter();
        }

        // When on takeoff or workflowpin with sub filters, it will bring back to entry list of filters
        // When not on a sub (Colors, Authors...) will close the panel
        else
        {
            // A child's GoBack returning false stops here and keeps the popover open; Close(null)
            // runs only when every active child's GoBack returns true, or when neither flag is
            // set.
            if (_takeoffFilterService.TakeoffFiltersActive)
            {
                if (!TakeoffsFilterViewModel.GoBack()) return;
            }

            if (_workflowPinFilterService.WorkflowPinFiltersActive)
                if (!WorkflowPinFilterViewModel.GoBack()) return;
            
            Close(null);
        }
    });

    public IMvxCommand DisplayAnnotations => _displayAnnotations ??= new MvxCommand(() =>
    {
        // Clears all three sub-filter flags directly, whereas the other Display commands push onto
        // the services' active streams.
        IssuesFilterService.IssueFilterActive = false;
        _takeoffFilterService.TakeoffFiltersActive = false;
        _workflowPinFilterService.WorkflowPinFiltersActive = false;

        ActiveFiltersView = FiltersView.Annotation;
    });

    public IMvxCommand DisplayIssues => _displayIssues ??= new MvxCommand(() =>
    {
        // Works as a toggle: if issue filtering is already active it only pushes false and leaves
        // ActiveFiltersView unchanged; otherwise it switches to the issue pane and clears the
        // service's selected filter.
        if (IssueFilterActive)
        {
            IssuesFilterService.IssueFilterIsActive.OnNext(false);
            return;
        }

        IssuesFilterService.IssueFilterIsActive.OnNext(true);
        ActiveFiltersView = FiltersView.Issue;
        IssuesFilterService.SelectedFilter = null;
    });

    /// <summary>
    /// Same toggle pattern as DisplayIssues; DisplayWorkflowPins below does the same against the
    /// workflow pin service.
    /// </summary>
    public IMvxCommand DisplayTakeoff => _displayTakeOff ??= new MvxCommand(() =>
    {
        if (TakeoffFilterActive)
        {
            _takeoffFilterService.TakeoffFilterIsActive.OnNext(false);
            return;
        }

        _takeoffFilterService.TakeoffFilterIsActive.OnNext(true);
        ActiveFiltersView = FiltersView.Takeoffs;
    });

    public IMvxCommand DisplayWorkflowPins => _displayWorkflowPins ??= new MvxCommand(() =>
    {
        if (WorkflowPinFilterActive)
        {
            _workflowPinFilterService.WorkflowPinFilterIsActive.OnNext(false);
            return;
        }

        _workflowPinFilterService.WorkflowPinFilterIsActive.OnNext(true);
        ActiveFiltersView = FiltersView.WorkflowPin;
    });

    /// <summary>
    /// These flags read the services directly, so bindings see a change only after
    /// ActiveFiltersView or RefreshIssueFilterProperties raises them.
    /// </summary>
    public bool IssueFilterActive => IssuesFilterService.IssueFilterActive;

    public bool SubFilterActive => IssueFilterActive || TakeoffFilterActive || WorkflowPinFilterActive;
    public bool TakeoffFilterActive => _takeoffFilterService.TakeoffFiltersActive;
    public bool WorkflowPinFilterActive => _workflowPinFilterService.WorkflowPinFiltersActive;

    public int NbIssuesFilters
    {
        get => _nbIssuesFilters;
        set => SetProperty(ref _nbIssuesFilters, value);
    }

    public int NbTakeoffFilters
    {
        get => _nbTakeoffFilters;
        set => SetProperty(ref _nbTakeoffFilters, value);
    }
    
    public int NbWorkflowPinFilters
    {
        get => _nbWorkflowPinFilters;
        set => SetProperty(ref _nbWorkflowPinFilters, value);
    }

    /// <summary>
    /// Computed on every read and kept current by UpdateNbSelected and by the explicit raise in
    /// AnnotationSelected.
    /// </summary>
    public int NbSelectedAnnotationFilters => AnnotationFilters.Count(f => f.Selected);

    public TakeoffsFilterViewModel TakeoffsFilterViewModel { get; init; }
    
    public WorkflowPinFilterViewModel WorkflowPinFilterViewModel { get; init; }

    /// <summary>
    /// Private, but its setter raises every pane-dependent property, and only when the value
    /// actually changes.
    /// </summary>
    private FiltersView ActiveFiltersView
    {
        get => _activeFiltersView;
        set
        {
            if (SetProperty(ref _activeFiltersView, value))
            {
                this.RaisePropertyChanged(() => IsAnnotationSelectionActive);
                this.RaisePropertyChanged(() => IsIssueSelectionActive);
                this.RaisePropertyChanged(() => IsTakeoffSelectionActive);
                this.RaisePropertyChanged(() => IsWorkflowPinSelectionActive);
                this.RaisePropertyChanged(() => IssueFilterActive);
                this.RaisePropertyChanged(() => TakeoffFilterActive);
                this.RaisePropertyChanged(() => WorkflowPinFilterActive);
                this.RaisePropertyChanged(() => SubFilterActive);
                this.RaisePropertyChanged(() => DocumentFilterTitle);
                this.RaisePropertyChanged(() => CloseButtonTitle);
                this.RaisePropertyChanged(() => IssueFiltersCount);
                this.RaisePropertyChanged(() => TakeoffFiltersCount);
                this.RaisePropertyChanged(() => WorkflowPinFiltersCount);
            }
        }
    }

    public bool IsAnnotationSelectionActive => ActiveFiltersView == FiltersView.Annotation;
    public bool IsIssueSelectionActive => ActiveFiltersView == FiltersView.Issue;
    public bool IsTakeoffSelectionActive => ActiveFiltersView == FiltersView.Takeoffs;
    public bool IsWorkflowPinSelectionActive => ActiveFiltersView == FiltersView.WorkflowPin;

    protected override bool IsDocumentsView => true;

    /// <summary>
    /// Counts only the issue filters not flagged IssuesOnly.
    /// </summary>
    public int IssueFiltersCount => IssuesFilterService.IssueFilters.Count(i => !i.IssuesOnly);

    public int TakeoffFiltersCount => TakeoffsFilterViewModel.TakeOffFilters.Count;

    /// <summary>
    /// Falls back to 0 while the workflow pin child is null.
    /// </summary>
    public int WorkflowPinFiltersCount => WorkflowPinFilterViewModel?.WorkflowPinFilters.Count ?? 0;

    public string? DocumentFilterTitle
    {
        get
        {
            // Checked in order: issue, then takeoff, then workflow pin; null when no sub-filter is
            // active.
            if (IssueFilterActive)
                return IssuesFilterService?.SelectedFilter?.Name;
            if (TakeoffFilterActive)
                return TakeoffsFilterViewModel?.FilterTitle;
            if (WorkflowPinFilterActive)
                return WorkflowPinFilterViewModel?.FilterTitle;
            return null;
        }
    }

    /// <summary>
    /// Localized back while any sub-filter is open, close otherwise.
    /// </summary>
    public string CloseButtonTitle =>
        SubFilterActive
            ? Localize("back")
            : Localize("close");

    private void UpdateNbSelected()
    {
        RaisePropertyChanged(() => NbSelectedAnnotationFilters);
    }

    /// <summary>
    /// Reads both hide flags before SetDocumentFilters(true) runs, refreshes the sub-filter
    /// properties, then persists the values read earlier.
    /// </summary>
    protected override async System.Threading.Tasks.Task RefreshItems()
    {
        var hideAll = AnnotationService.AnnotationFilterHideAll;
        var onlyMine = AnnotationService.AnnotationFilterHideAllExceptMine;
        
        AnnotationService.SetDocumentFilters(true);

        RefreshIssueFilterProperties();

        await IssuesFilterService.PersistFilters(ProjectId, hideAll, onlyMine);
    }

    /// <summary>
    /// Raised at construction, on each child active-view change and from RefreshItems; leaves the
    /// pane-selection properties to ActiveFiltersView.
    /// </summary>
    protected override void RefreshIssueFilterProperties()
    {
        this.RaisePropertyChanged(() => IssueFilterActive);
        this.RaisePropertyChanged(() => TakeoffFilterActive);
        this.RaisePropertyChanged(() => WorkflowPinFilterActive);
        this.RaisePropertyChanged(() => SubFilterActive);
        this.RaisePropertyChanged(() => DocumentFilterTitle);
        this.RaisePropertyChanged(() => CloseButtonTitle);
        this.RaisePropertyChanged(() => NbIssuesFilters);
        this.RaisePropertyChanged(() => NbTakeoffFilters);
        this.RaisePropertyChanged(() => NbWorkflowPinFilters);
    }

    private ICommand _annotationSelected;
    private ICommand _clearAllFiltersCommand;
    private ICommand _closeCommand;
    private IMvxCommand _displayAnnotations;
    private IMvxCommand _displayIssues;
    private IMvxCommand _displayTakeOff;
    private IMvxCommand _displayWorkflowPins;

    public override async System.Threading.Tasks.Task Initialize()
    {
        // The base runs first, then the takeoff child, then the workflow pin child, each awaited
        // in turn.
        await base.Initialize();

        await TakeoffsFilterViewModel.Initialize();
        await WorkflowPinFilterViewModel.Initialize();
    }

    protected override async System.Threading.Tasks.Task ClearAllFilters()
    {
        // Clears the base issue filters, deselects every annotation item, then clears takeoff and
        // workflow pin filters, in that order.
        await base.ClearAllFilters();
        AnnotationFilters.Do(f => f.Selected = false);
        await TakeoffsFilterViewModel.ClearAllFilters();
        await WorkflowPinFilterViewModel.ClearAllFilters();
    }

    /// <summary>
    /// Reads the list from the annotation service on every access.
    /// </summary>
    public IList<DocumentAnnotationFilterItemViewModel> AnnotationFilters => AnnotationService.AnnotationFilters;
}
