/*
 * Runs the workflow filter modal, which has a list of filter fields and a per-field view of either
 * selectable values or above/below number inputs for currency and schedule. Every filter value
 * comes from the filter service; on first appearance the view model takes its lists and already
 * selected ids from it. Selection changes flow through FilterSelected into the shared
 * _workflowFilteredValueIds list, which pushes them back to the service and to the calling
 * workflows list. Changes to that id list recompute the summary labels on each filter row.
 * _clearAll and _initializing stop these handlers from making side effects while state is restored
 * or wiped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Workflows.Entities;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Workflows.Modals;

using Extensions;

public class WorkflowFiltersViewModel : BaseViewModel, IHasCallingViewModel<WorkflowsViewModel>
{
    private Guid _projectId;
    private Guid _workflowTypeId;
    /// <summary>
    /// True only while ClearAllFilters runs, and reset on each appearance. It makes label updates
    /// cover every filter and stops the current-user assignee toggle from firing.
    /// </summary>
    private bool _clearAll;

    private WorkflowType _workflowType;
    private readonly IWorkflowFilterService _workflowFilterService;
    private readonly IWorkflowService _workflowService;
    /// <summary>
    /// While true, the currency and schedule setters only store the value; they do not save it or
    /// refresh labels, so restoring saved values does not write them back to the service.
    /// </summary>
    private bool _initializing = false;
    private readonly CompositeDisposable _subscription = new();
    /// <summary>
    /// Ids of every selected filter value across all fields. It is the list passed to the calling
    /// view model to filter workflows.
    /// </summary>
    private ObservableList<Guid> _workflowFilteredValueIds = new();

    private ObservableList<WorkflowFilterItemViewModel> _workflowFilters = new();
    private ObservableList<WorkflowFilterValuesViewModel> _workflowFilterValues = new();
    /// <summary>
    /// Full set of filter values for all fields. WorkflowFilterValues only ever holds a subset of
    /// it, filtered by FieldId.
    /// </summary>
    private ObservableList<WorkflowFilterValuesViewModel> _originalWorkflowFilterValues = new();
    private WorkflowFilterItemViewModel _selectedFilter;
    private bool _showingWorkflowFilters;
    private bool _showingWorkflowFilterValues;
    private bool _showingWorkflowTextFilter;
    private decimal? _currencyAbove;
    private decimal? _currencyBelow;
    private decimal? _scheduleAbove;
    private decimal? _scheduleBelow;

    public ObservableList<WorkflowFilterItemViewModel> WorkflowFilters
    {
        get => _workflowFilters;
        set => SetProperty(ref _workflowFilters, value);
    }

    public ObservableList<WorkflowFilterValuesViewModel> WorkflowFilterValues
    {
        get => _workflowFilterValues;
        set => SetProperty(ref _workflowFilterValues, value);
    }

    public WorkflowFilterItemViewModel SelectedFilter
    {
        get => _selectedFilter;
        set => SetProperty(ref _selectedFilter, value);
    }

    public WorkflowsViewModel CallingViewModel { get; set; }

    public bool ShowingWorkflowFilters
    {
        get => _showingWorkflowFilters;
        set => SetProperty(ref _showingWorkflowFilters, value);
    }

    public bool ShowingWorkflowFilterValues
    {
        get => _showingWorkflowFilterValues;
        set => SetProperty(ref _showingWorkflowFilterValues, value);
    }

    public bool ShowingWorkflowTextFilter
    {
        get => _showingWorkflowTextFilter;
        set => SetProperty(ref _showingWorkflowTextFilter, value);
    }

    public decimal? CurrencyAbove
    {
        get => _currencyAbove;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-entering the same
            // number does not save it again.
            if (SetProperty(ref _currencyAbove, value) && !_initializing)
            {
                SaveTextValues(_currencyAbove, _currencyBelow);
                UpdateWorkflowFieldsFilterLabel();
            }
        }
    }

    public decimal? CurrencyBelow
    {
        get => _currencyBelow;
        set
        {
            if (SetProperty(ref _currencyBelow, value) && !_initializing)
            {
                SaveTextValues(_currencyAbove, _currencyBelow);
                UpdateWorkflowFieldsFilterLabel();
            }
        }
    }

    public decimal? ScheduleAbove
    {
        get => _scheduleAbove;
        set
        {
            if (SetProperty(ref _scheduleAbove, value) && !_initializing)
            {
                SaveTextValues(_scheduleAbove, _scheduleBelow);
                UpdateWorkflowFieldsFilterLabel();
            }
        }
    }

    public decimal? ScheduleBelow
    {
        get => _scheduleBelow;
        set
        {
            if (SetProperty(ref _scheduleBelow, value) && !_initializing)
            {
                SaveTextValues(_scheduleAbove, _scheduleBelow);
                UpdateWorkflowFieldsFilterLabel();
            }
        }
    }

    public string CloseButtonTitle => ShowingWorkflowFilters
        ? Localize("close")
        : Localize("back");

    /// <summary>
    /// In the field list the header names the workflow type's plural; inside a field it names the
    /// selected filter. Both use the same format key.
    /// </summary>
    public string FilterTitle => ShowingWorkflowFilters
        ? string.Format(Localize("workflow_filter_header"), _workflowType?.NamePlural)
        : string.Format(Localize("workflow_filter_header"), SelectedFilter?.Name);

    public ICommand ClearAllFiltersCommand { get; private set; }
    public ICommand CloseFilterCommand { get; private set; }
    public ICommand FilterValueSelectedCommand { get; private set; }

    /// <summary>
    /// A new command instance is built each time the property is read.
    /// </summary>
    public ICommand WorkflowFilterSelected => new MvxCommand<WorkflowFilterItemViewModel>(NavigateToFilterList);

    public WorkflowFiltersViewModel(IWorkflowFilterService workflowFilterService, IWorkflowService workflowService)
    {
        _workflowFilterService = workflowFilterService;
        _workflowService = workflowService;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Prepare runs before Initialize, so these ids are set by the time the type lookup and
        // ResetFilters use them.
        _projectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
        _workflowTypeId = parameter.Get<Guid>("workflowTypeId", p => p.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        ResetWorkflowView();

        var types = await _workflowService.GetTypes(_projectId);
        // _workflowType stays null when no type has a matching id, and FilterTitle then formats
        // with a null name.
        _workflowType = types.FirstOrDefault(type => type.Id == _workflowTypeId);

        await RaisePropertyChanged(nameof(FilterTitle));
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        ClearAllFiltersCommand = CommandFactory.CreateAsyncCommand(ClearAllFilters);
        CloseFilterCommand = CommandFactory.CreateCommand(CloseFilters);
        FilterValueSelectedCommand = CommandFactory.CreateCommand<WorkflowFilterValuesViewModel>(item =>
        {
            // Only flips the flag. The actual bookkeeping happens in the
            // FilterValueSelectedChanged subscription set up in ViewWillAppear.
            item.Selected = !item.Selected;
        });
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        // Cleared on each appearance so an earlier clear-all cannot leave label updates or the
        // assignee toggle in the wrong mode.
        _clearAll = false;

        if (!isFirstTime)
        {
            return;
        }

        {
            // Set before the restore steps so the text setters called from SetTextValues do not
            // save values back.
            _initializing = true;
            WorkflowFilters = _workflowFilterService.WorkflowFilters;

            _originalWorkflowFilterValues = _workflowFilterService.WorkflowFilterValues;

            var filters = _workflowFilterService
                .WorkflowFilterValues.Where(wf => wf.Selected)
                .Select(f => f.Id).ToArray();

            if (filters.Any())
            {
                // The service's selected ids are copied into a new list here. The
                // CollectionChanged subscription below is attached afterwards, so it observes this
                // new instance.
                _workflowFilteredValueIds = new ObservableList<Guid>(filters);
                SetTextValues();
                // Must follow SetTextValues, because the currency and schedule labels built in
                // SetFilterListValue read the restored numbers.
                SetFieldValue();
            }

            // Each handler attaches to whichever list instance the property holds when the
            // subscription starts.
            var itemsChanged = ObserveWorkflowFiltersCollectionChanged()
                .Merge(ObserveWorkflowFilterValuesCollectionChanged());

            SubscribeWithPersistence(itemsChanged, _ =>
            {
                RefreshItems();
            });

            // One merged stream over the selection-change events of every original value. Any
            // toggle, including one caused by deselecting other values, is routed through
            // FilterSelected.
            SubscribeWithPersistence(_originalWorkflowFilterValues
                .Select(p => p.FilterValueSelectedChanged()).Merge(),
                p => FilterSelected(p, _workflowFilteredValueIds, item => item.Id));
            // Any add, remove or clear on the selected-id list recomputes the filter row labels.
            Observable
                .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => _workflowFilteredValueIds.CollectionChanged += h,
                    h => _workflowFilteredValueIds.CollectionChanged -= h)
                .SelectUnit()
                .Subscribe(async _ => UpdateWorkflowFieldsFilterLabel())
                .DisposeWith(_subscription);
        }

        RefreshItems();
        _initializing = false;
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        _initializing = false;
    }

    private IObservable<Unit> ObserveWorkflowFiltersCollectionChanged()
    {
        return Observable
            .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => WorkflowFilters.CollectionChanged += h,
                h => WorkflowFilters.CollectionChanged -= h)
            .SelectUnit();
    }

    private IObservable<Unit> ObserveWorkflowFilterValuesCollectionChanged()
    {
        return Observable
            .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => WorkflowFilterValues.CollectionChanged += h,
                h => WorkflowFilterValues.CollectionChanged -= h)
            .SelectUnit();
    }

    /// <summary>
    /// With a field open, only that field's label is rebuilt. In the field list, or during
    /// clear-all, every filter is rebuilt, but each one is measured against the current
    /// WorkflowFilterValues.
    /// </summary>
    private void UpdateWorkflowFieldsFilterLabel()
    {
        if (SelectedFilter != null && !_clearAll)
        {
            SetFilterListValue(SelectedFilter);
        }
        else
        {
            foreach (var filter in WorkflowFilters)
            {
                SetFilterListValue(filter);
            }
        }
    }

    private void SetTextValues()
    {
        // Only the first selected currency value and the first selected schedule value are
        // restored.
        var currency = _originalWorkflowFilterValues.FirstOrDefault(v => v.FilterType == WorkflowFilterType.Currency && v.Selected);
        var schedule = _originalWorkflowFilterValues.FirstOrDefault(v => v.FilterType == WorkflowFilterType.Schedule && v.Selected);

        if (currency != null)
        {
            CurrencyAbove = currency.TextAbove;
            CurrencyBelow = currency.TextBelow;
        }

        if (schedule != null)
        {
            ScheduleAbove = schedule.TextAbove;
            ScheduleBelow = schedule.TextBelow;
        }
    }

    /// <summary>
    /// WorkflowFilterValues is swapped to each filter's subset in turn so SetFilterListValue counts
    /// only that field's values. After the loop it holds the last filter's values.
    /// </summary>
    private void SetFieldValue()
    {
        foreach (var filter in WorkflowFilters)
        {
            WorkflowFilterValues = new ObservableList<WorkflowFilterValuesViewModel>(_originalWorkflowFilterValues
                .Where(v => v.FieldId == filter.FilterId));

            SetFilterListValue(filter);
        }
    }

    private void SetFilterListValue(WorkflowFilterItemViewModel filter)
    {
        // Keeps the selected ids that belong to a value in the current list. For example, values
        // {A,B,C} and selected ids {B,X} give [B].
        var items = WorkflowFilterValues
            .SelectMany(value => _workflowFilteredValueIds, (value, item) => (value, item))
            .Where(a => a.item == a.value.Id)
            .Select(a => a.item)
            .ToList();

        if (filter.FilterType == WorkflowFilterType.Currency)
        {
            // Text filters report a total of one and a label built from the above/below numbers
            // instead of value titles.
            filter.SetValue(
                items,
                1,
                null,
                UpdateCurrencyFilterLabel());
        }
        else if (filter.FilterType == WorkflowFilterType.Schedule)
        {
            filter.SetValue(
                items,
                1,
                null,
                UpdateScheduleFilterLabel());
        }
        else
        {
            // Choice filters report how many values the field has, and a lookup that turns a
            // selected id into its title. The lookup returns null when the id is not in this
            // field.
            filter.SetValue(
                items,
                WorkflowFilterValues.Count(v => v.FieldId == filter.FilterId),
                id =>
                    WorkflowFilterValues.Where(v => v.FieldId == filter.FilterId)
                        .FirstOrDefault(c => c.Id == id)?.Title,
                null);
        }
    }

    private void RefreshItems(WorkflowFilterValuesViewModel item = null)
    {
        // Picking the current user under Assignee goes through the calling view's toggle command
        // instead of a plain refresh, unless a clear-all is in progress.
        if (item is { FilterType: WorkflowFilterType.Assignee, IsCurrentUser: true } && !_clearAll)
        {
            CallingViewModel.ToggleFilterByCurrentUserCommand.ExecuteIfPossible();
        }
        else
        {
            CallingViewModel?.RefreshItems(_workflowFilteredValueIds);
        }
    }

    private void CloseFilters()
    {
        // Inside a field, the close button acts as back: it returns to the field list and retitles
        // the header and button.
        if (!ShowingWorkflowFilters)
        {
            ResetWorkflowView();
            WorkflowFiltersRaisePropertyChanged();
            return;
        }

        Close();
    }

    private async Task ClearAllFilters()
    {
        SelectedFilter = null;
        // Set before any step below so every handler fired by the clearing sees the clear-all
        // mode.
        _clearAll = true;

        ResetWorkflowView();

        // SelectedFilter is already null, so these setters skip SaveTextValues and only refresh
        // the labels of every filter.
        ClearTextValues();
        _workflowFilteredValueIds.Clear();

        // Each deselection fires FilterValueSelectedChanged and so runs FilterSelected, which
        // updates the service per value. Because _clearAll is set, that path never toggles the
        // current-user filter.
        _originalWorkflowFilterValues.Do(w => w.Selected = false);
        WorkflowFilterValues.Do(p => p.Selected = false);
        WorkflowFilters.Do(p => p.Selected = false);

        UpdateWorkflowFieldsFilterLabel();

        // resets the assignee toggle in the menu view
        CallingViewModel.ClearAssigneeFilter();
        RefreshItems();

        // The service reset runs after local state and the calling list are cleared. Titles are
        // raised only once it completes.
        await _workflowFilterService.ResetFilters(_projectId, _workflowTypeId);

        WorkflowFiltersRaisePropertyChanged();

        _clearAll = false;
    }

    private void NavigateToFilterList(WorkflowFilterItemViewModel filter)
    {
        SelectedFilter = filter;
        ShowingWorkflowFilters = false;

        // The view switch has to happen before the values load, so the right panel is shown for
        // the new list.
        ShowSelectedFilterView(filter);

        LoadWorkflowValuesForSelectedField(filter);

        WorkflowFiltersRaisePropertyChanged();
        RefreshItems();
    }

    private void LoadWorkflowValuesForSelectedField(WorkflowFilterItemViewModel filter)
    {
        // Builds a new list, so the value list shows only this field's values. The original
        // objects are shared, so selecting one here also changes it in
        // _originalWorkflowFilterValues.
        WorkflowFilterValues = new ObservableList<WorkflowFilterValuesViewModel>(_originalWorkflowFilterValues
            .Where(v => v.FieldId == filter.FilterId));
    }

    private void FilterSelected<T, T2>(T item, IList<T2> filters, Expression<Func<T, T2>> selector)
        where T : WorkflowFilterValuesViewModel
    {
        // The expression is compiled on every call. In this class it always picks the value's Id.
        var id = selector.Compile().Invoke(item);
        var containsItem = filters.Contains(id);

        // Adds or removes the id only when the list and the flag disagree, so repeated events for
        // the same state do not create duplicates or removals.
        if (item.Selected && !containsItem)
        {
            filters.Add(id);
        }
        else if (!item.Selected && containsItem)
        {
            filters.Remove(id);
        }

        _workflowFilterService.UpdateFilters(item.Id, item.Selected, item.TextAbove, item.TextBelow);
        RefreshItems(item);
        // Runs last, so extra deselections it makes re-enter FilterSelected and remove their own
        // ids afterwards.
        DeselectOtherItemsIfRequired(item);
    }

    private void DeselectOtherItemsIfRequired<T>(T item)
    {
        if (item is not WorkflowFilterValuesViewModel workflowFilter)
        {
            return;
        }

        if (workflowFilter.FilterType is WorkflowFilterType.Sites or WorkflowFilterType.Assignee or WorkflowFilterType.Attachment)
        {
            // For Sites, Assignee, and Attachment filters, deselect all other filters (only one option available)
            if (WorkflowFilterValues.Count(v => v.Selected) > 1)
            {
                WorkflowFilterValues
                    .Where(v => v.Id != workflowFilter.Id && v.Selected)
                    .Do(v => v.Selected = false);
            }
        }
    }

    private void WorkflowFiltersRaisePropertyChanged()
    {
        // These are computed properties with no backing field, so views only see new text after
        // they are raised explicitly.
        RaisePropertyChanged(nameof(CloseButtonTitle));
        RaisePropertyChanged(nameof(FilterTitle));
    }

    private void ShowSelectedFilterView(WorkflowFilterItemViewModel filter)
    {
        // Currency and schedule use number inputs; every other type shows a selectable value list.
        // Exactly one of the two panels is visible.
        ShowingWorkflowTextFilter = filter.FilterType is WorkflowFilterType.Currency or WorkflowFilterType.Schedule;
        ShowingWorkflowFilterValues = !ShowingWorkflowTextFilter;
    }

    private void ResetWorkflowView()
    {
        ShowingWorkflowFilters = true;
        ShowingWorkflowFilterValues = false;
        ShowingWorkflowTextFilter = false;
    }

    private string UpdateCurrencyFilterLabel()
    {
        var currencyAbove = CurrencyAbove;
        var currencyBelow = CurrencyBelow;

        // Picks the format by which bounds are set. With neither bound set the result is null, and
        // the label gets no text.
        if (currencyAbove != null && currencyBelow == null)
        {
            return string.Format(Localize("workflow_filter_currency_above"), currencyAbove);
        }

        if (currencyAbove == null && currencyBelow != null)
        {
            return string.Format(Localize("workflow_filter_currency_below"), currencyBelow);
        }

        if (currencyAbove != null && currencyBelow != null)
        {
            return string.Format(Localize("workflow_filter_currency_between"), currencyAbove, currencyBelow);
        }
        return null;
    }

    private string UpdateScheduleFilterLabel()
    {
        const int singularThreshold = 1;
        var scheduleAbove = ScheduleAbove;
        var scheduleBelow = ScheduleBelow;

        if (scheduleAbove != null && scheduleBelow == null)
        {
            // Exactly 1 takes the singular key. For example, above=1 gives the above-singular text
            // and above=3 the plural. With both bounds set, the between text is used whatever the
            // numbers.
            return scheduleAbove == singularThreshold
                ? string.Format(Localize("workflow_filter_schedule_above_singular"), scheduleAbove)
                : string.Format(Localize("workflow_filter_schedule_above_plural"), scheduleAbove);
        }

        if (scheduleAbove == null && scheduleBelow != null)
        {
            return scheduleBelow == singularThreshold
                ? string.Format(Localize("workflow_filter_schedule_below_singular"), scheduleBelow)
                : string.Format(Localize("workflow_filter_schedule_below_plural"), scheduleBelow);
        }

        if (scheduleAbove != null && scheduleBelow != null)
        {
            return string.Format(Localize("workflow_filter_schedule_between"), scheduleAbove, scheduleBelow);
        }
        return null;
    }

    /// <summary>
    /// Saves the text values to the _originalWorkflowFilterValues and adds the value id to the _workflowFilteredValueIds collection, and selects it.
    /// </summary>
    private void SaveTextValues(decimal? above = null, decimal? below = null)
    {
        // Text values are tied to the open field. Without one, as during clear-all, nothing is
        // saved.
        if (SelectedFilter == null)
        {
            return;
        }

        var isSelected = above != null || below != null;
        // Uses the first original value whose FieldId matches the open field as the holder of both
        // bounds.
        var value = _originalWorkflowFilterValues.FirstOrDefault(v => v.FieldId == SelectedFilter.FilterId);
        value.TextAbove = above;
        value.TextBelow = below;
        // A field counts as selected while at least one bound is set. Clearing both marks it
        // unselected.
        value.Selected = isSelected;

        _workflowFilterService.UpdateFilters(value.Id, isSelected, above, below);

        // This method only adds the id; it is never removed here.
        if (isSelected && !_workflowFilteredValueIds.Contains(value.Id))
        {
            _workflowFilteredValueIds.Add(value.Id);
        }
    }

    private void ClearTextValues()
    {
        // Each setter runs its own side effects, so the order matters only in that currency is
        // cleared before schedule.
        CurrencyAbove = null;
        CurrencyBelow = null;
        ScheduleAbove = null;
        ScheduleBelow = null;
    }
}
