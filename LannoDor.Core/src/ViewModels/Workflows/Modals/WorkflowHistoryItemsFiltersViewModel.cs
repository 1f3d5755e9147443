/*
 * Backs a two-level filter modal for a workflow's history: a list of filter fields and, once one
 * is picked, the list of values for that field. Fields and values come from
 * IWorkflowHistoryFilterService on the view's first appearance, and the ids of selected values are
 * kept in _workflowFilteredValueIds. Each change to a value's selection adds or removes its id,
 * reports it to the service and passes the id list to the calling WorkflowDetailViewModel's
 * RefreshItems. Any change to the id list recomputes the field labels. Clearing all deselects
 * everything, empties the ids and asks the service to reset the filters for the project and
 * workflow type given in Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModels.Workflows.Modals;

public class WorkflowHistoryItemsFiltersViewModel : BaseViewModel, IHasCallingViewModel<WorkflowDetailViewModel>
{
    private readonly CompositeDisposable _subscription = new();

    private bool _clearAll; // needed for the reset all filters feature
    private Guid _projectId;
    /// <summary>
    /// Full set of values for every field, taken from the service. WorkflowFilterValues is either
    /// this list or a subset of it for one field.
    /// </summary>
    private ObservableList<WorkflowFilterValuesViewModel> _originalWorkflowFilterValues = new();
    private Guid _workflowTypeId;
    private readonly IWorkflowHistoryFilterService _workflowHistoryFilterService;
    /// <summary>
    /// Ids of the selected values, with no duplicates. The CollectionChanged subscription in
    /// ViewWillAppear is bound to the instance held when it is made, so replacing this list
    /// afterwards would stop the label updates.
    /// </summary>
    private ObservableList<Guid> _workflowFilteredValueIds = new();
    private ObservableList<HistoryItemViewModel> _historyItems;
    private ObservableList<HistoryItemViewModel> _filteredHistoryItems;
    private ObservableList<WorkflowFilterItemViewModel> _workflowFilters = new();
    private ObservableList<WorkflowFilterValuesViewModel> _userFilterValues;
    private ObservableList<WorkflowFilterValuesViewModel> _fieldFilterValues;
    /// <summary>
    /// Holds the filter whose name matches the localized "changed by" label, followed by the values
    /// of type SelectedUsersForAssistantFilter. It is filled once, on the first appearance.
    /// </summary>
    private ObservableList<object> _workflowFiltersMixObject = new();
    private ObservableList<WorkflowFilterValuesViewModel> _workflowFilterValues = new ObservableList<WorkflowFilterValuesViewModel>();
    private bool _showingWorkflowFilters;
    private ICommand _workflowFilterSelected;

    public ObservableList<WorkflowFilterValuesViewModel> OriginalWorkflowFilterValues => _originalWorkflowFilterValues;

    public ObservableList<WorkflowFilterItemViewModel> WorkflowFilters
    {
        get => _workflowFilters;
        set => SetProperty(ref _workflowFilters, value);
    }

    public ObservableList<object> WorkflowFiltersMixObject
    {
        get => _workflowFiltersMixObject;
        set => SetProperty(ref _workflowFiltersMixObject, value);
    }

    public ObservableList<WorkflowFilterValuesViewModel> WorkflowFilterValues
    {
        get => _workflowFilterValues;
        set => SetProperty(ref _workflowFilterValues, value);
    }

    public bool ShowingWorkflowFilters
    {
        get => _showingWorkflowFilters;
        set => SetProperty(ref _showingWorkflowFilters, value);
    }

    public ObservableList<HistoryItemViewModel> HistoryItems
    {
        get => _historyItems;
        set => SetProperty(ref _historyItems, value);
    }

    public ObservableList<HistoryItemViewModel> FilteredHistoryItems
    {
        get => _filteredHistoryItems;
        set => SetProperty(ref _filteredHistoryItems, value);
    }

    public ObservableList<WorkflowFilterValuesViewModel> UserFilterValues
    {
        get => _userFilterValues;
        set => SetProperty(ref _userFilterValues, value);
    }

    public ObservableList<WorkflowFilterValuesViewModel> FieldFilterValues
    {
        get => _fieldFilterValues;
        set => SetProperty(ref _fieldFilterValues, value);
    }

    public WorkflowFilterItemViewModel SelectedFilter { get; set; }

    public WorkflowDetailViewModel CallingViewModel { get; set; }

    #region Bindings

    /// <summary>
    /// The label depends on ShowingWorkflowFilters, so WorkflowFiltersRaisePropertyChanged must run
    /// whenever that flag changes.
    /// </summary>
    public string CloseButtonTitle => ShowingWorkflowFilters ? Localize("close") : Localize("back");

    public string FilterTitle => Localize("workflow_history_filter_header");

    public ICommand ClearAllFiltersCommand { get; private set; }

    public ICommand CloseFilterCommand { get; private set; }

    public ICommand FilterValueSelectedCommand { get; private set; }

    public ICommand WorkflowFilterSelected
    {
        get
        {
            // Created once on first access. Items that are not WorkflowFilterItemViewModel are
            // ignored.
            return _workflowFilterSelected ??= new MvxAsyncCommand<SelectableItemViewModel>(async vm =>
            {
                if (vm is WorkflowFilterItemViewModel viewItem)
                {
                    NavigateToFilterList(viewItem);
                }
            });
        }
    }

    #endregion

    #region Init

    public WorkflowHistoryItemsFiltersViewModel(IWorkflowHistoryFilterService workflowHistoryFilterService)
    {
        _workflowHistoryFilterService = workflowHistoryFilterService;
        InitializeCommands();
        LoadData();
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        ShowingWorkflowFilters = true;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Both ids are used later only by ClearAllFilters, to reset the service's filters.
        _projectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
        _workflowTypeId = parameter.Get<Guid>("workflowTypeId", p => p.SafeToGuid());
    }

    #endregion

    void InitializeCommands()
    {
        InitCommands();
        ClearAllFiltersCommand = CommandFactory.CreateAsyncCommand(ClearAllFilters);
        CloseFilterCommand = CommandFactory.CreateCommand(CloseFilters);
        FilterValueSelectedCommand = CommandFactory.CreateCommand<WorkflowFilterValuesViewModel>(item =>
        {
            item.Selected = !item.Selected;
        });
    }

    public void LoadData()
    {
        HistoryItems = new ObservableList<HistoryItemViewModel>();
        UserFilterValues = new ObservableList<WorkflowFilterValuesViewModel>();
        FieldFilterValues = new ObservableList<WorkflowFilterValuesViewModel>();
        FilteredHistoryItems = new ObservableList<HistoryItemViewModel>(HistoryItems);
    }

    void CloseFilters()
    {
        // On a field's value list this returns to the field overview. On the overview itself it
        // closes the modal.
        if (ShowingWorkflowFilters == false)
        {
            SelectedFilter = null;
            ShowingWorkflowFilters = true;
            WorkflowFiltersRaisePropertyChanged();
        }
        else Close();
    }

    async Task ClearAllFilters()
    {
        SelectedFilter = null;
        _clearAll = true;
        ShowingWorkflowFilters = true;
        // Clearing while _clearAll is true makes the CollectionChanged handler refresh the labels
        // of all fields, not only the field that was open.
        _workflowFilteredValueIds?.Clear();

        _originalWorkflowFilterValues.Do(w => w.Selected = false);
        WorkflowFilterValues.Do(p => p.Selected = false);
        WorkflowFilters.Do(p => p.Selected = false);
        UpdateWorkflowFieldsFilterLabel();
        CallingViewModel?.ClearAssigneeFilter();
        RefreshItems();
        // The service reset runs after the local state has been cleared and the calling view has
        // been refreshed.
        await _workflowHistoryFilterService.ResetFilters(_projectId, _workflowTypeId);
        WorkflowFiltersRaisePropertyChanged();
        _clearAll = false;
    }

    void NavigateToFilterList(WorkflowFilterItemViewModel filter)
    {
        SelectedFilter = filter;
        ShowingWorkflowFilters = false;
        LoadWorkflowValuesForSelectedField(filter);
        WorkflowFiltersRaisePropertyChanged();
        RefreshItems();
    }

    void LoadWorkflowValuesForSelectedField(WorkflowFilterItemViewModel filter)
    {
        // Narrows the shown values to the picked field, for example only the values whose FieldId
        // equals that filter's FilterId.
        WorkflowFilterValues = new ObservableList<WorkflowFilterValuesViewModel>(
            _originalWorkflowFilterValues.Where(v => v.FieldId == filter.FilterId));
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        // Resetting here keeps a ClearAllFilters run that did not finish from leaving the labels
        // stuck in all-fields mode.
        _clearAll = false;

        // The service data, the mix list and the subscriptions are set up only on the first
        // appearance. Repeating them would add duplicate entries and subscriptions.
        if (!isFirstTime)
            return;

        WorkflowFilters = _workflowHistoryFilterService.WorkflowFilters;

        var mixFilter = WorkflowFilters.FirstOrDefault(f => f.Name == Localize("workflowhistoryfieldfilter_changedby"));

        WorkflowFiltersMixObject.Add(mixFilter);
        _originalWorkflowFilterValues = _workflowHistoryFilterService.WorkflowFilterValues;

        WorkflowFiltersMixObject.AddRange(_originalWorkflowFilterValues.Where(f => f.FilterType == WorkflowFilterType.SelectedUsersForAssistantFilter));
        var selectedIds = _workflowHistoryFilterService.WorkflowFilterValues.Where(wf => wf.Selected).Select(f => f.Id).ToArray();

        // Selections restored from the service are copied into a new id list, and the labels are
        // set, before the subscriptions below are made.
        if (selectedIds.Any())
        {
            _workflowFilteredValueIds = new ObservableList<Guid>(selectedIds);
            SetFieldValue();
        }

        // A single stream of selection changes from every original value. Each change goes to
        // FilterSelected, which reads the current id list at call time.
        var clicks = Observable.Merge(_originalWorkflowFilterValues
            .Select(p => p.FilterValueSelectedChanged()));

        this.SubscribeWithPersistence(clicks, p =>
            FilterSelected(p, _workflowFilteredValueIds, item => item.Id));

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(h => _workflowFilteredValueIds.CollectionChanged += h, h => _workflowFilteredValueIds.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(async _ => UpdateWorkflowFieldsFilterLabel())
            .DisposeWith(_subscription);

        RefreshItems();
    }

    public void UpdateWorkflowFieldsFilterLabel()
    {
        // While a field is open, only its label needs updating. Otherwise WorkflowFilterValues is
        // set back to the full list so that the value count and the title lookup can see the
        // values of every field.
        if (SelectedFilter != null && !_clearAll)
        {
            SetFilterListValue(SelectedFilter);
        }
        else
        {
            WorkflowFilterValues = _originalWorkflowFilterValues;
            foreach (var filter in WorkflowFilters)
            {
                SetFilterListValue(filter);
            }
        }
    }

    public void SetFieldValue()
    {
        foreach (var filter in WorkflowFilters)
        {
            // SetFilterListValue reads WorkflowFilterValues, so this property is pointed at each
            // field's subset before that field is updated. After the loop it holds the last
            // field's values.
            WorkflowFilterValues = new ObservableList<WorkflowFilterValuesViewModel>(_originalWorkflowFilterValues.Where(v => v.FieldId == filter.FilterId));
            SetFilterListValue(filter);
        }
    }

    void SetFilterListValue(WorkflowFilterItemViewModel filter)
    {
        var filterValues = WorkflowFilterValues.Safe().Where(v => v.FieldId == filter.FilterId);
        // Pairs each of the field's values with every selected id and keeps the ids that match.
        // For example, with values A, B and C and selected ids {A, X}, the result is [A].
        var values = filterValues.SelectMany(value => _workflowFilteredValueIds, (value, item) => new { value, item }).Where(a => a.item == a.value.Id).Select(a => a.item).ToList();
        // Passes the selected ids, the total value count (3 in the example above) and a lookup
        // that maps an id to its title within this field.
        filter.SetValue(values, WorkflowFilterValues.Count(v => v.FieldId == filter.FilterId), (id) => WorkflowFilterValues.Where(v => v.FieldId == filter.FilterId).FirstOrDefault(c => c.Id == id)?.Title);
    }

    void RefreshItems(WorkflowFilterValuesViewModel item = null)
    {
        CallingViewModel?.RefreshItems(_workflowFilteredValueIds);
    }

    void FilterSelected<T, T2>(T item, IList<T2> filters, System.Linq.Expressions.Expression<Func<T, T2>> selector) where T : WorkflowFilterValuesViewModel
    {
        // The expression is compiled again on every call to get the id, which here is item.Id.
        var itemId = selector.Compile().Invoke(item);

        var contains = filters.Contains(itemId);

        // Adding only when absent and removing only when present keeps the list free of
        // duplicates. A repeated event for the same state leaves the list as it is.
        if (item.Selected && !contains)
        {
            filters.Add(itemId);
        }
        else if (!item.Selected && contains)
        {
            filters.Remove(itemId);
        }

        // The service is told about every event, including ones that did not change the list.
        _workflowHistoryFilterService.UpdateFilters(item.Id, item.Selected);
        RefreshItems(item);
    }

    void WorkflowFiltersRaisePropertyChanged()
    {
        // FilterTitle is fixed. CloseButtonTitle is the one that changes with
        // ShowingWorkflowFilters.
        this.RaisePropertyChanged(nameof(CloseButtonTitle));
        this.RaisePropertyChanged(nameof(FilterTitle));
    }
}
