/*
 * Backs a filter panel for workflow pins on a document, as a thin view model over a shared filter
 * service that owns the real filter state. The top level lists the filter categories plus a "hide
 * all" switch, and choosing a category sets ActiveFiltersView to open a sub-list of selectable
 * items. Toggling an item adds or removes its key in the matching service collection, and every
 * change to those collections is throttled into one document-filter refresh plus a save. Due-date,
 * opened/closed-date and cost/schedule bounds hold a single value each and refresh and save at
 * once. Prepare must set ProjectId before Initialize, because every service call and save is keyed
 * by it.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Core.ViewModels.Workflows.Entities;
using System.Collections.Specialized;
using ProjectRole = LannoDor.Client.Entities.ProjectRole;

namespace LannoDor.Core.ViewModels.Workflows;

public class WorkflowPinFilterViewModel : BaseViewModel
{
    /// <summary>
    /// Live view of the service's category rows; it is copied once into
    /// WorkflowPinFiltersWithHideAll during Initialize.
    /// </summary>
    public List<WorkflowFilterItemViewModel> WorkflowPinFilters => _workflowPinFilterService.WorkflowPinFilters;
    /// <summary>
    /// These key sets live in the service, so the selection survives this view model; the
    /// selectable lists below only mirror them.
    /// </summary>
    private ObservableList<Guid> WorkflowTypeFilters => _workflowPinFilterService.WorkflowTypeFilters;
    private ObservableList<ProjectWorkflowStatusType> StatusTypeFilters => _workflowPinFilterService.StatusTypeFilters;
    private ObservableList<Guid> AssigneeFilters => _workflowPinFilterService.AssigneeFilters;
    private ObservableList<Guid> DisciplineFilters => _workflowPinFilterService.DisciplineFilters;
    private ObservableList<Guid> RaisedByFilters => _workflowPinFilterService.RaisedByFilters;

    public ObservableList<WorkflowFilterItemViewModel> WorkflowPinFiltersWithHideAll { get; } = new();
    public ObservableList<SelectableWorkflowTypeViewModel> WorkflowTypes { get; } = [];
    public ObservableList<SelectableStatusTypeViewModel> StatusTypes { get; } = [];
    public ObservableList<SelectableUserItemViewModel> Assignees { get; } = [];
    public ObservableList<SelectableDueDateFilterViewModel> DueDates { get; } = [];
    public ObservableList<SelectableDisciplineViewModel> Disciplines { get; } = [];
    public ObservableList<SelectableUserItemViewModel> RaisedBy { get; } = [];
    public ObservableList<SelectableDateFilterViewModel> OpenedDates { get; } = [];
    public ObservableList<SelectableDateFilterViewModel> ClosedDates { get; } = [];

    /// <summary>
    /// Each impact bound setter writes the value into the service, recounts active filters,
    /// reapplies document filters, starts a save that is not awaited and then raises the change.
    /// Null clears that bound.
    /// </summary>
    public decimal? CostImpactAbove { 
        get => _workflowPinFilterService.CostImpactAbove;
        set { _workflowPinFilterService.CostImpactAbove = value; _workflowPinFilterService.UpdateNbFilters(); _annotationService.SetDocumentFilters(); _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget(); RaisePropertyChanged(nameof(CostImpactAbove)); }
    }
    public decimal? CostImpactBelow {
        get => _workflowPinFilterService.CostImpactBelow;
        set { _workflowPinFilterService.CostImpactBelow = value; _workflowPinFilterService.UpdateNbFilters(); _annotationService.SetDocumentFilters(); _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget(); RaisePropertyChanged(nameof(CostImpactBelow)); }
    }
    public decimal? ScheduleImpactAbove {
        get => _workflowPinFilterService.ScheduleImpactAbove;
        set { _workflowPinFilterService.ScheduleImpactAbove = value; _workflowPinFilterService.UpdateNbFilters(); _annotationService.SetDocumentFilters(); _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget(); RaisePropertyChanged(nameof(ScheduleImpactAbove)); }
    }
    public decimal? ScheduleImpactBelow {
        get => _workflowPinFilterService.ScheduleImpactBelow;
        set { _workflowPinFilterService.ScheduleImpactBelow = value; _workflowPinFilterService.UpdateNbFilters(); _annotationService.SetDocumentFilters(); _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget(); RaisePropertyChanged(nameof(ScheduleImpactBelow)); }
    }

    public Guid ProjectId { get; set; }

    private bool _isWorkflowPinSelectionActive;
    public bool IsWorkflowPinSelectionActive
    {
        get => _isWorkflowPinSelectionActive;
        set => SetProperty(ref _isWorkflowPinSelectionActive, value);
    }

    public string FilterTitle
    {
        get
        {
            if      (WorkflowTypesSelectionActive)    return Localize("workflow_filter_workflow_types");
            else if (StatusTypesSelectionActive)      return Localize("workflow_filter_status_type");
            else if (AssigneesSelectionActive)        return Localize("workflow_filter_assignees");
            else if (DueDateSelectionActive)          return Localize("workflow_due_date");
            else if (DisciplinesSelectionActive)      return Localize("workflow_add_info_discipline");
            else if (RaisedBySelectionActive)         return Localize("workflow_filter_raised_by");
            else if (CostImpactSelectionActive)       return Localize("workflow_add_info_cost_impact");
            else if (ScheduleImpactSelectionActive)   return Localize("workflow_add_info_schedule_impact");
            else if (OpenedDateSelectionActive)       return Localize("workflow_opened_date");
            else if (ClosedDateSelectionActive)       return Localize("workflow_closed_date");
            else                                      return Localize("workflows_title");
        }
    }

    /// <summary>
    /// Starts on the top-level category list. The subject below starts at the same value, so the
    /// two agree before any change.
    /// </summary>
    private FiltersView _activeFiltersView = FiltersView.WorkflowPin;
    public FiltersView ActiveFiltersView
    {
        get => _activeFiltersView;
        set 
        {
            // Everything below runs only when SetProperty reports a real change, so setting the
            // same view again neither emits on the subject nor raises the flags.
            if (SetProperty(ref _activeFiltersView, value))
            {
                _activeViewSubject.OnNext(value);
                // The flag sent to the service is true for any sub-list view and false only at the
                // top level.
                var workflowPinFilterIsActive = value != FiltersView.WorkflowPin;
                _workflowPinFilterService.WorkflowPinFilterIsActive.OnNext(workflowPinFilterIsActive);
                // The per-category flags and FilterTitle are computed from ActiveFiltersView and
                // have no backing fields, so they must be raised here by hand for bindings to
                // refresh.
                RaisePropertyChanged(nameof(IsWorkflowPinSelectionActive));
                RaisePropertyChanged(nameof(WorkflowTypesSelectionActive));
                RaisePropertyChanged(nameof(StatusTypesSelectionActive));
                RaisePropertyChanged(nameof(AssigneesSelectionActive));
                RaisePropertyChanged(nameof(DueDateSelectionActive));
                RaisePropertyChanged(nameof(DisciplinesSelectionActive));
                RaisePropertyChanged(nameof(RaisedBySelectionActive));
                RaisePropertyChanged(nameof(CostImpactSelectionActive));
                RaisePropertyChanged(nameof(ScheduleImpactSelectionActive));
                RaisePropertyChanged(nameof(OpenedDateSelectionActive));
                RaisePropertyChanged(nameof(ClosedDateSelectionActive));
                RaisePropertyChanged(nameof(FilterTitle));
            }
        }
    }

    /// <summary>
    /// A BehaviorSubject hands each new subscriber the current view at once, then every later
    /// change.
    /// </summary>
    private readonly ISubject<FiltersView> _activeViewSubject = new BehaviorSubject<FiltersView>(FiltersView.WorkflowPin);
    public IObservable<FiltersView> GetAndObserveActiveView() => _activeViewSubject;

    public bool WorkflowTypesSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinWorkflowTypes;
    public bool StatusTypesSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinStatusTypes;
    public bool AssigneesSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinAssignees;
    public bool DueDateSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinDueDate;
    public bool DisciplinesSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinDisciplines;
    public bool RaisedBySelectionActive  => ActiveFiltersView == FiltersView.WorkflowPinRaisedBy;
    public bool CostImpactSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinCostImpact;
    public bool ScheduleImpactSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinScheduleImpact;
    public bool OpenedDateSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinOpenedDate;
    public bool ClosedDateSelectionActive => ActiveFiltersView == FiltersView.WorkflowPinClosedDate;

    private readonly IWorkflowPinFilterService _workflowPinFilterService;
    private readonly IWorkflowService _workflowService;
    private readonly IProjectService _projectService;
    private readonly IAnnotationService _annotationService;
    private readonly IAccountService _accountService;

    public ICommand WorkflowPinFilterSelectedCommand { get; private set; }
    public ICommand WorkflowTypeSelectedCommand { get; private set; }
    public ICommand StatusTypeSelectedCommand { get; private set; }
    public ICommand AssigneeSelectedCommand { get; private set; }
    public ICommand DueDateSelectedCommand { get; private set; }
    public ICommand DisciplineSelectedCommand { get; private set; }
    public ICommand RaisedBySelectedCommand { get; private set; }
    public ICommand OpenedDateSelectedCommand { get; private set; }
    public ICommand ClosedDateSelectedCommand { get; private set; }

    public WorkflowPinFilterViewModel(IWorkflowPinFilterService workflowPinFilterService, 
                                      IWorkflowService workflowService,
                                      IProjectService projectService,
                                      IAnnotationService annotationService,
                                      IAccountService accountService)
    {
        _workflowPinFilterService = workflowPinFilterService;
        _workflowService = workflowService;
        _projectService = projectService;
        _annotationService = annotationService;
        _accountService = accountService;

        InitializeCommands();
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Reads the "projectId" navigation entry through SafeToGuid; Initialize then uses the
        // result to load lists and to save filters.
        ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
    }

    private void InitializeCommands()
    {
        WorkflowPinFilterSelectedCommand = CommandFactory.CreateCommand<WorkflowFilterItemViewModel>(OnWorkflowPinFilterSelected);
        // The toggle commands only flip Selected. Updating the service collections happens in the
        // selected-changed subscriptions set up in InitializeLists, and the throttled collection
        // observer then saves.
        WorkflowTypeSelectedCommand = CommandFactory.CreateCommand<SelectableWorkflowTypeViewModel>(item => item.Selected = !item.Selected);
        StatusTypeSelectedCommand = CommandFactory.CreateCommand<SelectableStatusTypeViewModel>(item => item.Selected = !item.Selected);
        AssigneeSelectedCommand = CommandFactory.CreateCommand<SelectableUserItemViewModel>(item => item.Selected = !item.Selected);
        // Due-date and date options are single-choice values with no backing collection, so their
        // handlers update the service and save directly.
        DueDateSelectedCommand = CommandFactory.CreateCommand<SelectableDueDateFilterViewModel>(OnDueDateSelected);
        DisciplineSelectedCommand = CommandFactory.CreateCommand<SelectableDisciplineViewModel>(item => item.Selected = !item.Selected);
        RaisedBySelectedCommand = CommandFactory.CreateCommand<SelectableUserItemViewModel>(item => item.Selected = !item.Selected);
        OpenedDateSelectedCommand = CommandFactory.CreateCommand<SelectableDateFilterViewModel>(item => OnDateFilterSelected(item, true));
        ClosedDateSelectedCommand = CommandFactory.CreateCommand<SelectableDateFilterViewModel>(item => OnDateFilterSelected(item, false));
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        // Starts true, then follows the service's own stream for as long as this view model's
        // observations live.
        IsWorkflowPinSelectionActive = true;
        this.Observe(_workflowPinFilterService.GetAndObserveWorkflowPinFiltersIsActive(), isActive => IsWorkflowPinSelectionActive = isActive);

        // Filter setup has to finish before the lists are built, because each item's initial
        // Selected state is read from the service collections.
        await _workflowPinFilterService.SetupFiltersIfNeeded(ProjectId);
        await InitializeLists();
        UpdateWorkflowPinFiltersWithHideAll();

        // Bursts of key-set changes collapse: for example, if ClearAllFilters deselects ten items
        // within a few milliseconds, the 300 ms throttle lets through one SetDocumentFilters and
        // one save, about 300 ms after the last change.
        var collectionsChanged = ObserveAllCollectionChanges();
        this.SubscribeWithPersistence(collectionsChanged
            .Throttle(TimeSpan.FromMilliseconds(300)), _ =>
            {
                _annotationService.SetDocumentFilters();
                _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget();
            });
    }

    private async Task InitializeLists()
    {
        var workflowTypes = await _workflowService.GetTypes(ProjectId);
        // An item starts selected when its type Id is already in the stored filter set, so a
        // reopened panel shows the saved choices.
        WorkflowTypes.ReplaceAll(workflowTypes.Select(t => new SelectableWorkflowTypeViewModel(t, WorkflowTypeFilters.Contains(t.Id))));
        // The per-item selected-changed streams are merged into one subscription. It is built from
        // the items present now, so later ReplaceAll calls on WorkflowTypes would need a new
        // subscription.
        this.SubscribeWithPersistence(WorkflowTypes.Select(t => t.TypeSelectedChanged()).Merge(), t => FilterSelected(t, WorkflowTypeFilters, (item) => item.Id));

        // Every member of ProjectWorkflowStatusType becomes an option; the enum value itself is
        // the filter key.
        var statusTypes = Enum.GetValues(typeof(ProjectWorkflowStatusType)).Cast<ProjectWorkflowStatusType>().ToArray();
        StatusTypes.ReplaceAll(statusTypes.Select(s => new SelectableStatusTypeViewModel(s, StatusTypeFilters.Contains(s), TextSource)));
        this.SubscribeWithPersistence(StatusTypes.Select(s => s.StatusTypeSelectedChanged()).Merge(), s => FilterSelected(s, StatusTypeFilters, (item) => item.StatusType));

        // Users with a blank FullName or a role at or below Unsubscribed are dropped, and the rest
        // are sorted by FullName. The same array feeds both Assignees and RaisedBy.
        var users = (await _projectService.GetUsers(ProjectId, false, false))
            .Where(u => !string.IsNullOrWhiteSpace(u.FullName))
            .Where(u => u.ProjectRole > ProjectRole.Unsubscribed)
            .OrderBy(u => u.FullName).ToArray();

        // Assignee and raised-by filters are keyed by UserProjectRelationId, not UserId. The third
        // argument marks the row that belongs to the signed-in account.
        Assignees.ReplaceAll(users.Select(u => new SelectableUserItemViewModel(u, AssigneeFilters.Contains(u.UserProjectRelationId), u.UserId == _accountService.Account.Id)));
        this.SubscribeWithPersistence(Assignees.Select(a => a.UserSelectedChanged()).Merge(), a => FilterSelected(a, AssigneeFilters, (item) => item.UserProjectRelationId));

        RaisedBy.ReplaceAll(users.Select(u => new SelectableUserItemViewModel(u, RaisedByFilters.Contains(u.UserProjectRelationId), u.UserId == _accountService.Account.Id)));
        this.SubscribeWithPersistence(RaisedBy.Select(r => r.UserSelectedChanged()).Merge(), r => FilterSelected(r, RaisedByFilters, (item) => item.UserProjectRelationId));

        // Disciplines are shown in their Order field order and keyed by Id.
        var disciplines = (await _projectService.GetDisciplines(ProjectId)).OrderBy(d => d.Order).ToArray();
        Disciplines.ReplaceAll(disciplines.Select(d => new SelectableDisciplineViewModel(d, DisciplineFilters.Contains(d.Id))));
        this.SubscribeWithPersistence(Disciplines.Select(d => d.DisciplineSelectedChanged()).Merge(), d => FilterSelected(d, DisciplineFilters, (item) => item.Id));

        var dueDateFilters = Enum.GetValues(typeof(DueDateFilters)).Cast<DueDateFilters>().ToArray();
        // Only the option equal to the service's single DueDateFilter starts selected; when that
        // value is null, none does.
        DueDates.ReplaceAll(dueDateFilters.Select(f => new SelectableDueDateFilterViewModel(f, _workflowPinFilterService.DueDateFilter == f, TextSource)));

        // Opened and closed dates share one enum but keep separate item lists and separate service
        // values.
        var dateFilters = Enum.GetValues(typeof(DateFilters)).Cast<DateFilters>().ToArray();
        OpenedDates.ReplaceAll(dateFilters.Select(f => new SelectableDateFilterViewModel(f, _workflowPinFilterService.OpenedDateFilter == f, TextSource)));
        ClosedDates.ReplaceAll(dateFilters.Select(f => new SelectableDateFilterViewModel(f, _workflowPinFilterService.ClosedDateFilter == f, TextSource)));
    }

    /// <summary>
    /// Merges CollectionChanged from all five key sets into one Unit stream. Each FromEventPattern
    /// attaches its handler on subscribe and detaches it on dispose.
    /// </summary>
    private IObservable<Unit> ObserveAllCollectionChanges()
    {
        return Observable.Merge(
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => WorkflowTypeFilters.CollectionChanged += h, h => WorkflowTypeFilters.CollectionChanged -= h).SelectUnit(),
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => StatusTypeFilters.CollectionChanged += h, h => StatusTypeFilters.CollectionChanged -= h).SelectUnit(),
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => AssigneeFilters.CollectionChanged += h, h => AssigneeFilters.CollectionChanged -= h).SelectUnit(),
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => DisciplineFilters.CollectionChanged += h, h => DisciplineFilters.CollectionChanged -= h).SelectUnit(),
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => RaisedByFilters.CollectionChanged += h, h => RaisedByFilters.CollectionChanged -= h).SelectUnit()
            );
    }

    private void UpdateWorkflowPinFiltersWithHideAll()
    {
        WorkflowPinFiltersWithHideAll.Clear();
        // A synthetic top row: Guid.Empty as id and a FilterType cast from -1, which matches no
        // case in OnWorkflowPinFilterSelected. IsSwitch also makes that handler return before the
        // switch.
        var hideAllFilter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.Empty,
            FilterType = (WorkflowFilterType)(-1),
            Name = Localize("document_filter_hideallworkflows"),
            AllFilterLabel = "",
            Value = "",
            IsSwitch = true,
            Selected = _workflowPinFilterService.HideAllWorkflowPins
        };
        // Turning the switch on sets the service flag, recounts, reapplies document filters, saves
        // without awaiting, and sets Enabled to false on every category row. Turning it off
        // re-enables them.
        hideAllFilter.ObserveSelected().Subscribe(selected =>
        {
            _workflowPinFilterService.HideAllWorkflowPins = selected;
            _workflowPinFilterService.UpdateNbFilters();
            _annotationService.SetDocumentFilters();
            _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget();
            foreach (var filter in WorkflowPinFilters)
            {
                filter.Enabled = !selected;
            }
        }).DisposeWith(Subscriptions);

        // The switch is added first, so ClearAllFilters can find it at index 0.
        WorkflowPinFiltersWithHideAll.Add(hideAllFilter);
        foreach (var filter in WorkflowPinFilters)
        {
            WorkflowPinFiltersWithHideAll.Add(filter);
        }
    }

    private void OnWorkflowPinFilterSelected(WorkflowFilterItemViewModel filter)
    {
        // The hide-all switch is handled by its own Selected subscription, not by navigation.
        if (filter.IsSwitch) return;

        // This flag is set before the view changes and is cleared again in GoBack when returning
        // to the top level.
        _workflowPinFilterService.WorkflowPinFiltersActive = true;
        // Each filter type maps to its own sub-list view. A type with no case leaves the view as
        // it is, after the flag above has still been set.
        switch (filter.FilterType)
        {
            case WorkflowFilterType.WorkflowType:
                ActiveFiltersView = FiltersView.WorkflowPinWorkflowTypes;
                break;
            case WorkflowFilterType.Status:
                ActiveFiltersView = FiltersView.WorkflowPinStatusTypes;
                break;
            case WorkflowFilterType.Assignee:
                ActiveFiltersView = FiltersView.WorkflowPinAssignees;
                break;
            case WorkflowFilterType.DueDate:
                ActiveFiltersView = FiltersView.WorkflowPinDueDate;
                break;
            case WorkflowFilterType.Discipline:
                ActiveFiltersView = FiltersView.WorkflowPinDisciplines;
                break;
            case WorkflowFilterType.RaisedBy:
                ActiveFiltersView = FiltersView.WorkflowPinRaisedBy;
                break;
            case WorkflowFilterType.CostImpact:
                ActiveFiltersView = FiltersView.WorkflowPinCostImpact;
                break;
            case WorkflowFilterType.ScheduleImpact:
                ActiveFiltersView = FiltersView.WorkflowPinScheduleImpact;
                break;
            case WorkflowFilterType.OpenedDate:
                ActiveFiltersView = FiltersView.WorkflowPinOpenedDate;
                break;
            case WorkflowFilterType.ClosedDate:
                ActiveFiltersView = FiltersView.WorkflowPinClosedDate;
                break;
        }
    }

    /// <summary>
    /// Syncs one item's Selected state into a key set. The key is added only if it is missing and
    /// removed only if it is present, so a repeated event with the same state changes nothing.
    /// Example: a deselected discipline whose Id is in the set is removed; deselecting it again
    /// finds no Id and leaves the set alone.
    /// </summary>
    private void FilterSelected<T, T2>(T item, IList<T2> filters, Expression<Func<T, T2>> selector) where T : SelectableItemViewModel
    {
        // The expression is compiled on each call and applied to the item to get the key compared
        // against the set.
        var value = selector.Compile().Invoke(item);
        var isSelected = filters.Contains(value);
        if (item.Selected && !isSelected)
        {
            filters.Add(value);
        }
        else if (!item.Selected && isSelected)
        {
            filters.Remove(value);
        }
        // The count is refreshed on every call, even when the set did not change.
        _workflowPinFilterService.UpdateNbFilters();
    }

    private void OnDueDateSelected(SelectableDueDateFilterViewModel item)
    {
        // Tapping the selected option clears the due-date filter; tapping another option makes it
        // the only selection.
        if (item.Selected)
        {
            item.Selected = false;
            _workflowPinFilterService.DueDateFilter = null;
        }
        else
        {
            // The Do call sets Selected to false on the other options, so that at most one option
            // shows as chosen.
            DueDates.Where(d => d != item).Do(d => d.Selected = false);
            item.Selected = true;
            _workflowPinFilterService.DueDateFilter = item.Filter;
        }
        // There is no collection for the throttled observer to watch here, so the refresh and save
        // run immediately.
        _workflowPinFilterService.UpdateNbFilters();
        _annotationService.SetDocumentFilters();
        _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget();
    }

    private void OnDateFilterSelected(SelectableDateFilterViewModel item, bool isOpenedDate)
    {
        // The flag picks both the item list and the service value to update. Apart from that, the
        // logic matches OnDueDateSelected.
        var allFilters = isOpenedDate ? OpenedDates : ClosedDates;
        if (item.Selected)
        {
            item.Selected = false;
            if (isOpenedDate) _workflowPinFilterService.OpenedDateFilter = null;
            else _workflowPinFilterService.ClosedDateFilter = null;
        }
        else
        {
            allFilters.Where(d => d != item).Do(d => d.Selected = false);
            item.Selected = true;
            if (isOpenedDate) _workflowPinFilterService.OpenedDateFilter = item.Filter;
            else _workflowPinFilterService.ClosedDateFilter = item.Filter;
        }
        _workflowPinFilterService.UpdateNbFilters();
        _annotationService.SetDocumentFilters();
        _workflowPinFilterService.PersistFilters(ProjectId).FireAndForget();
    }

    /// <summary>
    /// Returns false after stepping back from a sub-list to the category list and clearing
    /// WorkflowPinFiltersActive. Returns true when already at the top, where this view model has
    /// nothing left to undo.
    /// </summary>
    public bool GoBack()
    {
        if (ActiveFiltersView != FiltersView.WorkflowPin)
        {
            ActiveFiltersView = FiltersView.WorkflowPin;
            _workflowPinFilterService.WorkflowPinFiltersActive = false;
            return false;
        }
        return true;
    }

    public async Task ClearAllFilters()
    {
        // The service state is reset first, then the visible items are brought into line with it.
        _workflowPinFilterService.ResetFilters();

        // Deselecting items fires their selected-changed streams, which run FilterSelected.
        // Because it only removes keys that are present, keys already cleared by the reset are not
        // removed twice.
        WorkflowTypes.Do(t => t.Selected = false);
        StatusTypes.Do(s => s.Selected = false);
        Assignees.Do(a => a.Selected = false);
        DueDates.Do(d => d.Selected = false);
        Disciplines.Do(d => d.Selected = false);
        RaisedBy.Do(r => r.Selected = false);
        OpenedDates.Do(d => d.Selected = false);
        ClosedDates.Do(d => d.Selected = false);

        // Going through the property setters means each bound runs its own recount, refresh and
        // unawaited save, and raises its change for the UI.
        CostImpactAbove = null;
        CostImpactBelow = null;
        ScheduleImpactAbove = null;
        ScheduleImpactBelow = null;

        if (WorkflowPinFiltersWithHideAll.Any())
        {
            // Index 0 is the hide-all switch, and setting it false runs its subscription, which
            // re-enables the category rows.
            WorkflowPinFiltersWithHideAll[0].Selected = false;
        }

        // Unlike the other saves in this class, this final save is awaited, so callers know the
        // cleared state has been persisted when the task completes.
        _annotationService.SetDocumentFilters();
        await _workflowPinFilterService.PersistFilters(ProjectId);
    }
}
