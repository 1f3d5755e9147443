/*
 * Keeps the filter state for workflow pins: selected ids for each option list, single date
 * choices, numeric impact ranges and a hide-all switch. SetupFiltersIfNeeded loads a project's
 * workflow types, users and disciplines and builds ten filter items whose labels follow that
 * state. Collection-based labels refresh through change subscriptions, and the others refresh
 * whenever UpdateNbFilters runs. Saved settings are read back when the browse context switches
 * project, and PersistFilters writes the current state into the project settings.
 * FilterAnnotationForVisibility returns true for a workflow pin that fails any active filter,
 * meaning it should be hidden.
 */
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Database.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace LannoDor.Core.Services;

/// <summary>
/// One instance's state is reused across projects: switching project replaces the option lists, but
/// restored settings overwrite the selections only when the new project has saved settings.
/// </summary>
public class WorkflowPinFilterService : IWorkflowPinFilterService
{
    // --------------------
    // Fields
    // --------------------

    private readonly SerialDisposable _filterSubscription = new();
    private readonly IProjectService _projectService;
    /// <summary>
    /// Starts at false and is exposed both as WorkflowPinFilterIsActive and through
    /// GetAndObserveWorkflowPinFiltersIsActive; as a BehaviorSubject it replays its latest value to
    /// each new subscriber.
    /// </summary>
    private readonly BehaviorSubject<bool> _workflowPinFilterIsActive = new(false);
    /// <summary>
    /// Holds the latest count from UpdateNbFilters and replays it to new subscribers; it stays at 0
    /// until the first count is pushed.
    /// </summary>
    private readonly BehaviorSubject<int> _nbWorkflowPinFilters = new(0);
    private readonly IWorkflowService _workflowService;
    private readonly IMvxLanguageBinder _languageBinder;

    /// <summary>
    /// The project whose option lists were last loaded; together with a non-empty
    /// WorkflowPinFilters it lets SetupFiltersIfNeeded skip reloading.
    /// </summary>
    private Guid _projectId;
    /// <summary>
    /// These option lists stay empty until setup, so a label computed before then sees a total of
    /// zero and cannot resolve any name.
    /// </summary>
    private WorkflowType[] _workflowTypes = Array.Empty<WorkflowType>();
    private User[] _projectUsers = Array.Empty<User>();
    private Discipline[] _disciplines = Array.Empty<Discipline>();

    // --------------------
    // Properties
    // --------------------

    public List<WorkflowFilterItemViewModel> WorkflowPinFilters { get; } = new();

    /// <summary>
    /// Selected ids for each option list; an empty list turns that filter off, and each entry adds
    /// one to the active-filter count.
    /// </summary>
    public ObservableList<Guid> WorkflowTypeFilters { get; } = new();
    public ObservableList<ProjectWorkflowStatusType> StatusTypeFilters { get; } = new();
    public ObservableList<Guid> AssigneeFilters { get; } = new();
    public ObservableList<Guid> DisciplineFilters { get; } = new();
    public ObservableList<Guid> RaisedByFilters { get; } = new();

    /// <summary>
    /// Null turns a date filter off. These are plain properties that raise no change event, so
    /// callers must call UpdateNbFilters after setting them to refresh the count and the labels.
    /// </summary>
    public DueDateFilters? DueDateFilter { get; set; }
    public DateFilters? OpenedDateFilter { get; set; }
    public DateFilters? ClosedDateFilter { get; set; }

    /// <summary>
    /// Inclusive bounds; setting either one activates the filter, and each above/below pair counts
    /// as a single filter.
    /// </summary>
    public decimal? CostImpactAbove { get; set; }
    public decimal? CostImpactBelow { get; set; }
    public decimal? ScheduleImpactAbove { get; set; }
    public decimal? ScheduleImpactBelow { get; set; }

    /// <summary>
    /// When true, FilterAnnotationForVisibility hides every workflow pin whatever the other filters
    /// say, and it counts as one active filter.
    /// </summary>
    public bool HideAllWorkflowPins { get; set; }

    public bool WorkflowPinFiltersActive { get; set; }

    public ISubject<bool> WorkflowPinFilterIsActive { get; set; }

    // --------------------
    // Constructor
    // --------------------

    public WorkflowPinFilterService(
        IProjectService projectService,
        IWorkflowService workflowService,
        IProjectBrowseService projectBrowseService,
        IMvxLanguageBinder languageBinder)
    {
        _projectService = projectService;
        _workflowService = workflowService;
        _languageBinder = languageBinder;
        // Points the public subject at the same BehaviorSubject that
        // GetAndObserveWorkflowPinFiltersIsActive exposes. The subscription below restores
        // settings for each project id the browse context reports; DistinctUntilChanged ignores
        // repeated loads of the same project, and the restore is started without being awaited.
        WorkflowPinFilterIsActive = _workflowPinFilterIsActive;

        // Restore saved filters when the project context changes (!)
        projectBrowseService
            .GetAndObserveContextLoaded()
            .Select(ctx => ctx.ProjectId)
            .DistinctUntilChanged()
            .Subscribe(id => RestoreFilters(id).FireAndForget());
    }

    // -------------------------------------------------------------------------

    public async Task SetupFiltersIfNeeded(Guid projectId)
    {
        // The first call always goes on, because WorkflowPinFilters starts empty; a different
        // project id rebuilds everything.
        if (_projectId == projectId && WorkflowPinFilters.Any())
            return;

        // Stored first; the option arrays below are then replaced one at a time as each request
        // completes.
        _projectId = projectId;

        _workflowTypes = await _workflowService.GetTypes(projectId);
        var users = await _projectService.GetUsers(projectId, false, false, false);
        // Keeps users with a non-blank FullName whose ProjectRole value is less than Admin, sorted
        // by name; this array backs both the assignee and raised-by labels.
        _projectUsers = users
            .Where(u => !string.IsNullOrWhiteSpace(u.FullName))
            .Where(u => u.ProjectRole < ProjectRole.Admin)
            .OrderBy(u => u.FullName)
            .ToArray();
        var disciplines = await _projectService.GetDisciplines(projectId);
        // Sorted by each discipline's Order value rather than by name.
        _disciplines = disciplines.OrderBy(d => d.Order).ToArray();

        var subscription = new CompositeDisposable();
        // Groups this setup's collection-change subscriptions under _filterSubscription; an Rx
        // SerialDisposable holds one disposable at a time and disposes the previous one when a new
        // one is assigned.
        subscription.DisposeWith(_filterSubscription);

        // Create filters
        var workflowTypesFilter = CreateWorkflowTypesFilter(subscription);
        // Each creator computes its item's label right away, so the option arrays loaded above
        // must already be in place.
        var statusTypesFilter = CreateStatusTypesFilter(subscription);
        var assigneesFilter = CreateAssigneesFilter(subscription);
        var dueDateFilter = CreateDueDateFilter(subscription);
        var disciplinesFilter = CreateDisciplinesFilter(subscription);
        var raisedByFilter = CreateRaisedByFilter(subscription);
        var costImpactFilter = CreateCostImpactFilter(subscription);
        var scheduleImpactFilter = CreateScheduleImpactFilter(subscription);
        var openedDateFilter = CreateOpenedDateFilter(subscription);
        var closedDateFilter = CreateClosedDateFilter(subscription);

        // Clear and add filters
        WorkflowPinFilters.Clear();
        // The ten items keep this fixed order. Earlier items are dropped rather than updated, and
        // every new item gets a fresh FilterId.
        WorkflowPinFilters.AddRange(new[]
        {
            workflowTypesFilter,
            statusTypesFilter,
            assigneesFilter,
            dueDateFilter,
            disciplinesFilter,
            raisedByFilter,
            costImpactFilter,
            scheduleImpactFilter,
            openedDateFilter,
            closedDateFilter
        });

        // Publishes the new count and brings the five non-collection labels in line with the
        // current property values.
        UpdateNbFilters();
    }

    private WorkflowFilterItemViewModel CreateWorkflowTypesFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.WorkflowType,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_filter_workflow_types)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        // Sets the label once now; the subscription below recomputes it on every CollectionChanged
        // of WorkflowTypeFilters until this setup's group is disposed.
        UpdateFilterValue();

        void UpdateFilterValue()
        {
            // The label comes from filter.SetValue, given the selected ids, the number of loaded
            // types and a lookup from id to singular name; an id that matches no loaded type looks
            // up as null.
            filter.SetValue(WorkflowTypeFilters, _workflowTypes.Length, id =>
                _workflowTypes.FirstOrDefault(t => t.Id == id)?.NameSingular);
        }

        // Subscribe to changes in the collection
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => WorkflowTypeFilters.CollectionChanged += h,
                h => WorkflowTypeFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateFilterValue())
            .DisposeWith(subscription);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateStatusTypesFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.StatusType,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_filter_status_type)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        // Every member of ProjectWorkflowStatusType counts toward the total passed to SetValue.
        var statusTypes = Enum.GetValues(typeof(ProjectWorkflowStatusType)).Cast<ProjectWorkflowStatusType>().ToArray();
        UpdateFilterValue();

        // The localization key is the enum type name, an underscore and the member name, so a
        // member named X gives ProjectWorkflowStatusType_X.
        string StatusName(ProjectWorkflowStatusType statusType) =>
            Localize($"{nameof(ProjectWorkflowStatusType)}_{Enum.GetName(statusType.GetType(), statusType)}");

        void UpdateFilterValue()
        {
            filter.SetValue(StatusTypeFilters, statusTypes.Length, StatusName);
        }

        // Subscribe to changes in the collection
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => StatusTypeFilters.CollectionChanged += h,
                h => StatusTypeFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateFilterValue())
            .DisposeWith(subscription);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateAssigneesFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.Assignee,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_filter_assignees)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        UpdateFilterValue();

        void UpdateFilterValue()
        {
            // Assignee selections are UserProjectRelationId values, and only users kept by the
            // filter in SetupFiltersIfNeeded can be named.
            filter.SetValue(AssigneeFilters, _projectUsers.Length, id =>
                _projectUsers.FirstOrDefault(u => u.UserProjectRelationId == id)?.FullName);
        }

        // Subscribe to changes in the collection
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => AssigneeFilters.CollectionChanged += h,
                h => AssigneeFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateFilterValue())
            .DisposeWith(subscription);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateDueDateFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.DueDate,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_due_date)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        // There is no change subscription, because DueDateFilter is a plain property; the label is
        // set here and again each time UpdateNbFilters runs.
        UpdateDueDateFilterLabel(filter);

        return filter;
    }

    private void UpdateDueDateFilterLabel(WorkflowFilterItemViewModel filter)
    {
        if (DueDateFilter == null)
        {
            filter.Value = filter.AllFilterLabel;
            return;
        }

        // Value unwraps the nullable, so GetType returns the enum type itself, and a member named
        // X gives the key DueDateFilters_X.
        var enumType = DueDateFilter.Value.GetType();
        var enumName = Enum.GetName(enumType, DueDateFilter.Value);
        filter.Value = Localize($"{enumType.Name}_{enumName}");
    }

    private WorkflowFilterItemViewModel CreateDisciplinesFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.Disciplines,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_add_info_discipline)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        UpdateFilterValue();

        void UpdateFilterValue()
        {
            // Disciplines are matched by Id and shown by Name.
            filter.SetValue(DisciplineFilters, _disciplines.Length, id =>
                _disciplines.FirstOrDefault(d => d.Id == id)?.Name);
        }

        // Subscribe to changes in the collection
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => DisciplineFilters.CollectionChanged += h,
                h => DisciplineFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateFilterValue())
            .DisposeWith(subscription);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateRaisedByFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.RaisedBy,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_filter_raised_by)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        UpdateFilterValue();

        void UpdateFilterValue()
        {
            // Uses the same id space and lookup as assignees, so raised-by choices come from the
            // same filtered user list.
            filter.SetValue(RaisedByFilters, _projectUsers.Length, id =>
                _projectUsers.FirstOrDefault(u => u.UserProjectRelationId == id)?.FullName);
        }

        // Subscribe to changes in the collection
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => RaisedByFilters.CollectionChanged += h,
                h => RaisedByFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateFilterValue())
            .DisposeWith(subscription);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateCostImpactFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.CostImpact,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_add_info_cost_impact)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        // The label reflects the bounds at creation time; later changes to them show only after
        // UpdateNbFilters.
        UpdateImpactFilterLabel(filter, CostImpactAbove, CostImpactBelow);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateScheduleImpactFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.ScheduleImpact,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_add_info_schedule_impact)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        UpdateImpactFilterLabel(filter, ScheduleImpactAbove, ScheduleImpactBelow);

        return filter;
    }

    private void UpdateImpactFilterLabel(WorkflowFilterItemViewModel filter, decimal? above, decimal? below)
    {
        if (above == null && below == null)
        {
            filter.Value = filter.AllFilterLabel;
            return;
        }

        // With above 10 and below 50 the label is "10 - 50", with only above 10 it is ">= 10", and
        // with only below 50 it is "<= 50"; interpolation formats the decimals in the current
        // culture.
        if (above != null && below != null)
        {
            filter.Value = $"{above} - {below}";
        }
        else if (above != null)
        {
            filter.Value = $">= {above}";
        }
        else
        {
            filter.Value = $"<= {below}";
        }
    }

    private WorkflowFilterItemViewModel CreateOpenedDateFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.OpenedDate,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_opened_date)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        // Like the impact items, the opened and closed date labels are refreshed later only
        // through UpdateNbFilters.
        UpdateDateFilterLabel(filter, OpenedDateFilter);

        return filter;
    }

    private WorkflowFilterItemViewModel CreateClosedDateFilter(CompositeDisposable subscription)
    {
        var filter = new WorkflowFilterItemViewModel
        {
            FilterId = Guid.NewGuid(),
            FilterType = WorkflowFilterType.ClosedDate,
            Name = Localize(nameof(LannoDor.Core.Strings.workflow_closed_date)),
            AllFilterLabel = Localize(nameof(LannoDor.Core.Strings.workflow_filter_all))
        };

        UpdateDateFilterLabel(filter, ClosedDateFilter);

        return filter;
    }

    private void UpdateDateFilterLabel(WorkflowFilterItemViewModel filter, DateFilters? dateFilter)
    {
        if (dateFilter == null)
        {
            filter.Value = filter.AllFilterLabel;
            return;
        }

        // Builds the key from the enum type name and the member name, so a DateFilters member
        // named X gives DateFilters_X.
        var enumType = dateFilter.Value.GetType();
        var enumName = Enum.GetName(enumType, dateFilter.Value);
        filter.Value = Localize($"{enumType.Name}_{enumName}");
    }

    public void UpdateNbFilters()
    {
        var nb = 0;

        // With hide-all on, two workflow types selected, a due date chosen and only
        // CostImpactAbove set, the count is 1 + 2 + 1 + 1 = 5.
        nb += HideAllWorkflowPins ? 1 : 0;
        nb += WorkflowTypeFilters.Count;
        nb += StatusTypeFilters.Count;
        nb += AssigneeFilters.Count;
        nb += DisciplineFilters.Count;
        nb += RaisedByFilters.Count;
        nb += DueDateFilter != null ? 1 : 0;
        nb += OpenedDateFilter != null ? 1 : 0;
        nb += ClosedDateFilter != null ? 1 : 0;
        nb += CostImpactAbove != null || CostImpactBelow != null ? 1 : 0;
        nb += ScheduleImpactAbove != null || ScheduleImpactBelow != null ? 1 : 0;

        // The count is pushed before the labels below are refreshed, so subscribers may see the
        // new count while labels still show old text.
        _nbWorkflowPinFilters.OnNext(nb);

        UpdateFilterLabelsForNonCollectionFilters();
    }

    private void UpdateFilterLabelsForNonCollectionFilters()
    {
        // Update filter labels for filters that need dynamic content
        foreach (var filter in WorkflowPinFilters)
        {
            // Collection-based items match no case and are left to their own subscriptions.
            switch (filter.FilterType)
            {
                case WorkflowFilterType.DueDate:
                    UpdateDueDateFilterLabel(filter);
                    break;
                case WorkflowFilterType.OpenedDate:
                    UpdateDateFilterLabel(filter, OpenedDateFilter);
                    break;
                case WorkflowFilterType.ClosedDate:
                    UpdateDateFilterLabel(filter, ClosedDateFilter);
                    break;
                case WorkflowFilterType.CostImpact:
                    UpdateImpactFilterLabel(filter, CostImpactAbove, CostImpactBelow);
                    break;
                case WorkflowFilterType.ScheduleImpact:
                    UpdateImpactFilterLabel(filter, ScheduleImpactAbove, ScheduleImpactBelow);
                    break;
            }
        }
    }

    public void ResetFilters()
    {
        HideAllWorkflowPins = false;
        // ResetFiltersContext leaves HideAllWorkflowPins as it is; only ResetFilters also turns it
        // off.
        ResetFiltersContext();
    }

    public void ResetFiltersContext()
    {
        // Clear collection filters
        WorkflowTypeFilters.Clear();
        // The collection labels are recomputed by their subscriptions, while the single values
        // below rely on the UpdateNbFilters call at the end.
        StatusTypeFilters.Clear();
        AssigneeFilters.Clear();
        DisciplineFilters.Clear();
        RaisedByFilters.Clear();

        // Clear single-value filters
        DueDateFilter = null;
        OpenedDateFilter = null;
        ClosedDateFilter = null;
        CostImpactAbove = null;
        CostImpactBelow = null;
        ScheduleImpactAbove = null;
        ScheduleImpactBelow = null;

        UpdateNbFilters();
    }

    // -------------------------------------------------------------------------
    // Persistence 
    // -------------------------------------------------------------------------

    private async Task RestoreFilters(Guid projectId)
    {
        // Read settings
        var settings = await _projectService.GetSettings(projectId);
        // With no saved settings, the method returns before building items and leaves any
        // selections from a previous project in place. Otherwise, setup runs first so restored ids
        // can be resolved to names in the labels.
        var filters = settings.WorkflowPinFilterSettings;
        if (filters == null)
            // Do nothing if no settings exist for this project
            return;

        // Make sure needed options lists are defined (e.g.: Users)
        await SetupFiltersIfNeeded(projectId);

        // Apply filter settings
        RestoreFiltersFromSettings(filters);
    }

    private void RestoreFiltersFromSettings(WorkflowPinFilterSettings filters)
    {
        // Each single-value field is overwritten, so a null saved value turns that filter off;
        // stored arrays go through Safe() before replacing the collections.
        HideAllWorkflowPins = filters.HideAllWorkflowPins;

        WorkflowTypeFilters.ReplaceAll(filters.SelectedWorkflowTypes.Safe());
        StatusTypeFilters.ReplaceAll(filters.SelectedStatusTypes.Safe());
        AssigneeFilters.ReplaceAll(filters.SelectedAssignees.Safe());
        DisciplineFilters.ReplaceAll(filters.SelectedDisciplines.Safe());
        RaisedByFilters.ReplaceAll(filters.SelectedRaisedBy.Safe());

        DueDateFilter = filters.SelectedDueDateFilter;
        OpenedDateFilter = filters.SelectedOpenedDateFilter;
        ClosedDateFilter = filters.SelectedClosedDateFilter;

        CostImpactAbove = filters.CostImpactAbove;
        CostImpactBelow = filters.CostImpactBelow;
        ScheduleImpactAbove = filters.ScheduleImpactAbove;
        ScheduleImpactBelow = filters.ScheduleImpactBelow;

        // Needed because the single-value assignments above raise no notification of their own.
        UpdateNbFilters();
    }

    /// <summary>
    /// Reads the settings for the given id, swaps in a freshly built WorkflowPinFilterSettings and
    /// saves the whole object; other setting fields are written back as read. ToArray snapshots the
    /// collections, so later edits don't alter what was saved.
    /// </summary>
    public async Task PersistFilters(Guid projectId)
    {
        // Get existing settings
        var settings = await _projectService.GetSettings(projectId);

        // Update workflow pin filter settings
        settings.WorkflowPinFilterSettings = new WorkflowPinFilterSettings
        {
            HideAllWorkflowPins = HideAllWorkflowPins,
            SelectedWorkflowTypes = WorkflowTypeFilters.ToArray(),
            SelectedStatusTypes = StatusTypeFilters.ToArray(),
            SelectedAssignees = AssigneeFilters.ToArray(),
            SelectedDisciplines = DisciplineFilters.ToArray(),
            SelectedRaisedBy = RaisedByFilters.ToArray(),
            SelectedDueDateFilter = DueDateFilter,
            SelectedOpenedDateFilter = OpenedDateFilter,
            SelectedClosedDateFilter = ClosedDateFilter,
            CostImpactAbove = CostImpactAbove,
            CostImpactBelow = CostImpactBelow,
            ScheduleImpactAbove = ScheduleImpactAbove,
            ScheduleImpactBelow = ScheduleImpactBelow
        };

        // Save 
        await _projectService.SetSettings(settings);
    }

    // --------------------
    // Filtering logic
    // --------------------

    public bool FilterAnnotationForVisibility(AnnotationViewModel? annotation)
    {
        // Only workflow pins are filterable
        if (annotation?.AnnotationType != AnnotationType.Workflow)
            return false;

        // Hide all workflow pins if set
        if (HideAllWorkflowPins)
            return true;

        // Get workflow pin info
        var workflowInfo = annotation.WorkflowPinInfo;
        // A null annotation or a non-workflow annotation returns false, so it is not hidden, and
        // hide-all is checked before this, so it hides pins without info too. Each check below
        // hides the pin when its filter is active and the pin lacks the value or doesn't match:
        // with types {A} and statuses {S}, a pin of type A with status T is hidden at the status
        // check.
        if (workflowInfo == null || workflowInfo.WorkflowId == Guid.Empty)
            return false;

        // Apply filters using AND logic - workflow must pass ALL filters to be shown
        
        // Workflow type filter
        if (WorkflowTypeFilters.Any() && 
            (!workflowInfo.WorkflowTypeId.HasValue || !WorkflowTypeFilters.Contains(workflowInfo.WorkflowTypeId.Value)))
            return true;

        // Status type filter  
        if (StatusTypeFilters.Any() && 
            (!workflowInfo.WorkflowStatusType.HasValue || !StatusTypeFilters.Contains(workflowInfo.WorkflowStatusType.Value)))
            return true;

        // Assignee filter
        if (AssigneeFilters.Any())
        {
            // A null AssigneeIds counts as no match; one shared id is enough to pass.
            var hasMatchingAssignee = workflowInfo.AssigneeIds?.Any(id => AssigneeFilters.Contains(id)) == true;
            if (!hasMatchingAssignee)
                return true;
        }

        // Discipline filter
        if (DisciplineFilters.Any())
        {
            // Disciplines use the same any-match rule. Below, a missing RaisedById is compared as
            // Guid.Empty, and a missing date or impact value fails its active filter.
            var hasMatchingDiscipline = workflowInfo.DisciplineIds?.Any(id => DisciplineFilters.Contains(id)) == true;
            if (!hasMatchingDiscipline)
                return true;
        }

        // Raised by filter
        if (RaisedByFilters.Any() && 
            !RaisedByFilters.Contains(workflowInfo.RaisedById ?? Guid.Empty))
            return true;

        // Due date filter
        if (DueDateFilter.HasValue && !MatchesDueDateFilter(workflowInfo.DueDate, DueDateFilter.Value))
            return true;

        // Opened date filter
        if (OpenedDateFilter.HasValue && !MatchesDateFilter(workflowInfo.OpenedDate, OpenedDateFilter.Value))
            return true;

        // Closed date filter
        if (ClosedDateFilter.HasValue && !MatchesDateFilter(workflowInfo.ClosedDate, ClosedDateFilter.Value))
            return true;

        // Cost impact filter
        if ((CostImpactAbove.HasValue || CostImpactBelow.HasValue) && 
            !MatchesImpactFilter(workflowInfo.CostImpact, CostImpactAbove, CostImpactBelow))
            return true;

        // Schedule impact filter
        if ((ScheduleImpactAbove.HasValue || ScheduleImpactBelow.HasValue) && 
            !MatchesImpactFilter(workflowInfo.ScheduleImpact, ScheduleImpactAbove, ScheduleImpactBelow))
            return true;

        // If we reach here, the workflow passes all active filters
        return false;
    }

    /// <summary>
    /// Subscribers get the current value first, then each later change.
    /// </summary>
    public IObservable<bool> GetAndObserveWorkflowPinFiltersIsActive() =>
        _workflowPinFilterIsActive.AsObservable();

    /// <summary>
    /// Replays the latest count from UpdateNbFilters, then each later one.
    /// </summary>
    public IObservable<int> GetAndObserveNbWorkflowPinFilters() =>
        _nbWorkflowPinFilters.AsObservable();

    /// <summary>
    /// Builds a new ObservableList from the current items on each call.
    /// </summary>
    public ObservableList<WorkflowFilterItemViewModel> GetWorkflowPinFilters() =>
        new(WorkflowPinFilters);

    // -------------------------------------------------------------------------
    // Filter matching methods
    // -------------------------------------------------------------------------

    private bool MatchesDueDateFilter(DateTimeOffset? date, DueDateFilters filter)
    {
        // A missing date never matches, so an active date filter hides pins without one.
        if (date == null) return false;
        
        // Today is the local date, while the pin's date is taken in its own offset, so near
        // midnight the two can name different days.
        var today = DateTimeOffset.Now.Date;
        var dateValue = date.Value.Date;
        
        // The ranges include today: with today as day D, Next3Days accepts D to D+3, Previous7Days
        // accepts D-7 to D, and Past accepts only days before D. An unlisted value matches
        // nothing.
        return filter switch
        {
            DueDateFilters.Past => dateValue < today,
            DueDateFilters.Today => dateValue == today,
            DueDateFilters.Tomorrow => dateValue == today.AddDays(1),
            DueDateFilters.Next3Days => dateValue >= today && dateValue <= today.AddDays(3),
            DueDateFilters.Next7Days => dateValue >= today && dateValue <= today.AddDays(7),
            DueDateFilters.Next14Days => dateValue >= today && dateValue <= today.AddDays(14),
            DueDateFilters.Previous7Days => dateValue >= today.AddDays(-7) && dateValue <= today,
            DueDateFilters.Previous14Days => dateValue >= today.AddDays(-14) && dateValue <= today,
            _ => false
        };
    }

    private bool MatchesDateFilter(DateTimeOffset? date, DateFilters filter)
    {
        if (date == null) return false;
        
        var today = DateTimeOffset.Now.Date;
        var dateValue = date.Value.Date;
        
        // Only these three cases can match; any other DateFilters value returns false and hides
        // the pin.
        return filter switch
        {
            DateFilters.Today => dateValue == today,
            DateFilters.Previous7Days => dateValue >= today.AddDays(-7) && dateValue <= today,
            DateFilters.Previous14Days => dateValue >= today.AddDays(-14) && dateValue <= today,
            _ => false
        };
    }

    /// <summary>
    /// Bounds are inclusive: with above 10 and below 50, values of 10 and 50 pass and 50.5 fails. A
    /// missing value fails, and with above greater than below no value can pass.
    /// </summary>
    private bool MatchesImpactFilter(decimal? value, decimal? above, decimal? below)
    {
        if (value == null) return false;
        
        // A null bound skips its side of the test, so a single bound acts as a one-sided limit.
        var matchesAbove = above == null || value >= above;
        var matchesBelow = below == null || value <= below;
        
        return matchesAbove && matchesBelow;
    }

    /// <summary>
    /// Every label and name is looked up through the language binder by its key.
    /// </summary>
    private string Localize(string key) => _languageBinder.GetText(key);
}
