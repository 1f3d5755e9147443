/*
 * Abstract filter screen state that turns the issue filter selections held by IIssuesFilterService
 * into lists of selectable items, and turns item toggles back into changes to those selections.
 * Initialize mirrors the service's active flag, merges change events from the service's filter
 * lists into one stream throttled to 300 ms that calls the subclass's RefreshItems, and then
 * builds the item lists from the restored selections. Each item's selection change goes through
 * FilterSelected, which adds or removes the item's key in the matching service list and recounts
 * the filters, and that list change then reaches the throttled refresh. The IssueSelected command
 * moves between the filter overview and one list by setting ActiveFiltersView, whose setter raises
 * notifications for every derived flag and for the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using System.Collections.Specialized;

namespace LannoDor.Core.ViewModels;

public abstract class IssuesFilterViewModel : BaseViewModel, IIssueFiltersViewModel
{
    /// <summary>
    /// Holds the one live subscription to the assignee items' selection changes; assigning a new
    /// Disposable disposes the previous one, so rebuilding the assignee list drops the handlers on
    /// the replaced items.
    /// </summary>
    private SerialDisposable _assigneeSubscription;
    /// <summary>
    /// Bool to indicate if the issue selection tab should be visible/active
    /// </summary>
    private bool _isIssueSelectionActive;
    /// <summary>
    /// Indicates the active filter view
    /// </summary>
    private FiltersView _activeFiltersView = FiltersView.Issue;

    /// <summary>
    /// Backing field for IssueSelected, created on first access.
    /// </summary>
    private ICommand _issueSelected;

    /// <summary>
    /// Passed to the service by IssueFilters to choose which set of top-level filters this screen
    /// shows.
    /// </summary>
    protected abstract bool IsDocumentsView { get; }

    /// <summary>
    /// Called, without waiting, after each throttled burst of filter list changes, and awaited
    /// directly when a switch filter is toggled.
    /// </summary>
    protected abstract Task RefreshItems();

    /// <summary>
    /// Called after the service's selected filter or active flag changes, in CloseFilter and
    /// NavigateToFilterList.
    /// </summary>
    protected abstract void RefreshIssueFilterProperties();

    /// <summary>
    /// Not cached: every read asks the service again, including the add and remove handlers in
    /// ObserveIssueFiltersCollectionChanged.
    /// </summary>
    public ObservableList<IssueFilterItemViewModel> IssueFilters => IssuesFilterService.GetIssuesFilters(IsDocumentsView);

    /// <summary>
    /// These service lists store the selections as keys (ids or enum values); FilterSelected writes
    /// them, and their change events feed the throttled refresh.
    /// </summary>
    private ObservableList<Guid> IssueCategoryFilters => IssuesFilterService.IssueCategoryFilters;

    /// <summary>
    /// Holds the selected issue type ids, since IssueTypes items are synced against this list.
    /// </summary>
    private ObservableList<Guid> IssueListFilters => IssuesFilterService.IssueListFilters;

    private ObservableList<Guid> IssueLocationFilters => IssuesFilterService.IssueLocationFilters;

    private ObservableList<Guid> IssueAssigneeFilters => IssuesFilterService.IssueAssigneeFilters;

    private ObservableList<IssueStatus> IssueStatusFilters => IssuesFilterService.IssueStatusFilters;

    private ObservableList<IssueGeneral> IssueGeneralFilters => IssuesFilterService.IssueGeneralFilters;

    private ObservableList<Guid> IssuePriorityFilters => IssuesFilterService.IssuePriorityFilters;

    private ObservableList<Guid> IssueCustomValueFilters => IssuesFilterService.IssueCustomValueFilters;

    private ObservableList<IssueRecentChange> IssueRecentChangesFilters => IssuesFilterService.IssueRecentChangesFilters;

    protected IIssueTrackingService IssueTrackingService { get; }

    protected IIssuesFilterService IssuesFilterService { get; }

    protected IAnnotationService AnnotationService { get; }

    protected Guid ProjectId { get; set; }

    /// <summary>
    /// Item lists bound by the view; InitializeLists fills them, and each item's initial Selected
    /// is whether its key is already in the matching service list.
    /// </summary>
    public ObservableList<SelectableIssueGeneralViewModel> IssueGeneral { get; } = new ObservableList<SelectableIssueGeneralViewModel>();

    public ObservableList<SelectableIssueListItemViewModel> IssueCategories { get; } = new ObservableList<SelectableIssueListItemViewModel>();

    public ObservableList<SelectableIssueListItemViewModel> IssueTypes { get; } = new ObservableList<SelectableIssueListItemViewModel>();

    public ObservableList<SelectableIssueListItemViewModel> IssueLocations { get; } = new ObservableList<SelectableIssueListItemViewModel>();

    public ObservableList<SelectableIssueStatusViewModel> IssueStatuses { get; } = new ObservableList<SelectableIssueStatusViewModel>();

    public ObservableList<SelectableIssueUserItemViewModel> IssueAssignees { get; } = new ObservableList<SelectableIssueUserItemViewModel>();

    public ObservableList<SelectableIssuePriorityViewModel> IssuePriorities { get; } = new ObservableList<SelectableIssuePriorityViewModel>();

    public ObservableList<SelectableIssueListItemViewModel> IssueCustomValues { get; } = new ObservableList<SelectableIssueListItemViewModel>();

    public ObservableList<SelectableIssueRecentChangesViewModel> IssueRecentChanges { get; } = new ObservableList<SelectableIssueRecentChangesViewModel>();

    /// <summary>
    /// Stores the services only; ProjectId is not set here, and InitializeLists passes its current
    /// value to RestoreFilters.
    /// </summary>
    protected IssuesFilterViewModel(IIssueTrackingService issueTrackingService, IIssuesFilterService issuesFilterService, IAnnotationService annotationService)
    {
        IssueTrackingService = issueTrackingService;
        IssuesFilterService = issuesFilterService;
        AnnotationService = annotationService;
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        // Starts with the issue selection visible, before the observed service flag sets its own
        // value.
        IsIssueSelectionActive = true;
        // Created here instead of at declaration and tied to Subscriptions, so the current
        // assignee subscription is disposed together with the view model's other subscriptions.
        _assigneeSubscription = new SerialDisposable();
        _assigneeSubscription.DisposeWith(Subscriptions);

        Observe(IssuesFilterService.GetAndObserveIssueIsActive(),
            isIssueSelectionActive => IsIssueSelectionActive = isIssueSelectionActive);

        // Throttle forwards a change only after 300 ms with no further change, so a burst such as
        // ClearAllFilters removing many keys leads to one refresh instead of one per key.
        var collectionsChanged = Observable.Merge(
            ObserveStatusCollectionChanged(),
            ObserveGeneralCollectionChanged(),
            ObserveTypesCollectionChanged(),
            ObserveLocationsCollectionChanged(),
            ObserveAssigneesCollectionChanged(),
            ObserveCategoriesCollectionChanged(),
            ObservePrioritiesCollectionChanged(),
            ObserveRecentChangesCollectionChanged(),
            ObserveCustomValueCollectionChanged(),
            ObserveIssueFiltersCollectionChanged()
            ).Throttle(TimeSpan.FromMilliseconds(300));

        // The refresh task is not awaited, so the subscription callback returns right away.
        SubscribeWithPersistence(collectionsChanged,_ => RefreshItems().FireAndForget());
        // The lists are built after the throttled stream is subscribed, so any change the restore
        // or setup makes to the service lists also reaches RefreshItems.
        await InitializeLists();
    }

    /// <summary>
    /// Returns to the top-level Issue view and marks no list filter as active before the subclass
    /// refreshes its properties.
    /// </summary>
    protected void CloseFilter()
    {
        ActiveFiltersView = FiltersView.Issue;
        IssuesFilterService.IssueFilterActive = false;
        RefreshIssueFilterProperties();
    }

    /// <summary>
    /// Deselects every item in every list; items with selection subscriptions also have their keys
    /// removed through FilterSelected. The persist call comes before ResetFilters.
    /// </summary>
    protected virtual async Task ClearAllFilters()
    {
        IssueFilters.Do(f => f.Selected = false);
        IssueAssignees.Do(f => f.Selected = false);
        IssueCategories.Do(f => f.Selected = false);
        IssueTypes.Do(t => t.Selected = false);
        IssueLocations.Do(l => l.Selected = false);
        // Statuses are not simply cleared: each is reselected exactly when it appears in
        // DefaultSelectedStatuses, so a default status stays selected after clearing.
        IssueStatuses.Do(s => s.Selected = LannoDor.Core.Services.IssueTrackingService.DefaultSelectedStatuses.Contains(s.Status));
        IssueGeneral.Do(s => s.Selected = false);
        IssuePriorities.Do(p => p.Selected = false);
        IssueRecentChanges.Do(r => r.Selected = false);
        IssueCustomValues.Do(p => p.Selected = false);
        AnnotationService.SetDocumentFilters(true);
        await IssuesFilterService.PersistFilters(ProjectId, AnnotationService.AnnotationFilterHideAll, AnnotationService.AnnotationFilterHideAllExceptMine);
        IssuesFilterService.ResetFilters();
    }

    private IObservable<Unit> ObserveIssueFiltersCollectionChanged()
    {
        // FromEventPattern attaches the handler on subscribe and detaches it on dispose;
        // SelectUnit drops the event arguments so that all ten sources share the Unit type and can
        // be merged.
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueFilters.CollectionChanged += h, h => IssueFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveGeneralCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueGeneralFilters.CollectionChanged += h, h => IssueGeneralFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveStatusCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueStatusFilters.CollectionChanged += h, h => IssueStatusFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveTypesCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueListFilters.CollectionChanged += h, h => IssueListFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveLocationsCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueLocationFilters.CollectionChanged += h, h => IssueLocationFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveCategoriesCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueCategoryFilters.CollectionChanged += h, h => IssueCategoryFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveAssigneesCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueAssigneeFilters.CollectionChanged += h, h => IssueAssigneeFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObservePrioritiesCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssuePriorityFilters.CollectionChanged += h, h => IssuePriorityFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveRecentChangesCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueRecentChangesFilters.CollectionChanged += h, h => IssueRecentChangesFilters.CollectionChanged -= h).SelectUnit();
    }

    private IObservable<Unit> ObserveCustomValueCollectionChanged()
    {
        return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => IssueCustomValueFilters.CollectionChanged += h, h => IssueCustomValueFilters.CollectionChanged -= h).SelectUnit();
    }

    /// <summary>
    /// Clears the selected filter, restores the project's saved filters and prepares the service
    /// lists before any items are built, because each item reads its initial Selected from those
    /// lists.
    /// </summary>
    private async Task InitializeLists()
    {
        IssuesFilterService.SelectedFilter = null;
        await AnnotationService.RestoreFilters(ProjectId);
        IssuesFilterService.SetupFiltersIfNeeded();

        IssueCategories.ReplaceAll(
            IssueTrackingService.IssueCategories.Select(c =>
                new SelectableIssueListItemViewModel(c, IssueCategoryFilters.Contains(c.Id))));
        // The merged stream covers only the items present at this moment; an item added to
        // IssueCategories later is not observed by it.
        SubscribeWithPersistence(IssueCategories.Select(c => c.IssueListSelectedChanged()).Merge(), c => FilterSelected(c, IssueCategoryFilters, item => item.Id));

        IssueTypes.ReplaceAll(
            IssueTrackingService.IssueTypes.Select(t =>
                new SelectableIssueListItemViewModel(t, IssueListFilters.Contains(t.Id))));
        SubscribeWithPersistence(IssueTypes.Select(t => t.IssueListSelectedChanged()).Merge(), t => FilterSelected(t, IssueListFilters, item => item.Id));

        IssueLocations.ReplaceAll(
            IssueTrackingService.IssueLocations.Select(t =>
                new SelectableIssueListItemViewModel(t, IssueLocationFilters.Contains(t.Id))));
        SubscribeWithPersistence(IssueLocations.Select(t => t.IssueListSelectedChanged()).Merge(), t => FilterSelected(t, IssueLocationFilters, item => item.Id));

        // Statuses come from the static AllStatuses list and are keyed by the enum value, not by
        // an id.
        IssueStatuses.ReplaceAll(
            LannoDor.Core.Services.IssueTrackingService.AllStatuses.Select(s =>
                new SelectableIssueStatusViewModel(s, IssueStatusFilters.Contains(s))));
        SubscribeWithPersistence(IssueStatuses.Select(s => s.StatusSelectedChanged()).Merge(), s => FilterSelected(s, IssueStatusFilters, item => item.Status));

        IssueGeneral.ReplaceAll(
            LannoDor.Core.Services.IssueTrackingService.GeneralFilters.Select(g =>
                new SelectableIssueGeneralViewModel(g, IssueGeneralFilters.Contains(g))));
        SubscribeWithPersistence(IssueGeneral.Select(s => s.GeneralSelectedChanged()).Merge(), g => FilterSelected(g, IssueGeneralFilters, item => item.General));

        // Assignees are handled apart from the other lists because which assignees appear depends
        // on whether the Completed status is selected.
        SubscribeToAssignees();

        IssuePriorities.ReplaceAll(
            IssueTrackingService.IssuePriorities.Select(p =>
                new SelectableIssuePriorityViewModel(p, IssuePriorityFilters.Contains(p.Id))));
        SubscribeWithPersistence(IssuePriorities.Select(p => p.PrioritySelectedChanged()).Merge(), p => FilterSelected(p, IssuePriorityFilters, item => item.Id));

        IssueRecentChanges.ReplaceAll(
            LannoDor.Core.Services.IssueTrackingService.RecentChangesFilters.Select(r =>
                new SelectableIssueRecentChangesViewModel(r, IssueRecentChangesFilters.Contains(r))));
        SubscribeWithPersistence(IssueRecentChanges.Select(s => s.RecentChangesSelectedChanged()).Merge(), g => FilterSelected(g, IssueRecentChangesFilters, item => item.RecentChange));

        // Notifies the view that IssueFilters may have changed, since the restore and setup above
        // can change what the service returns.
        await RaisePropertyChanged(() => IssueFilters);
    }

    private FiltersView ActiveFiltersView
    {
        get => _activeFiltersView;
        set
        {
            // SetProperty returns false when the value is unchanged, and in that case none of the
            // dependent notifications below are raised.
            if (SetProperty(ref _activeFiltersView, value))
            {
                RaisePropertyChanged(() => IsAnnotationSelectionActive);
                RaisePropertyChanged(() => IsIssueSelectionActive);
                RaisePropertyChanged(() => IssueCategorySelectionActive);
                RaisePropertyChanged(() => IssueListSelectionActive);
                RaisePropertyChanged(() => IssueLocationSelectionActive);
                RaisePropertyChanged(() => IssueCustomFieldSelectionActive);
                RaisePropertyChanged(() => IssueAssigneeSelectionActive);
                RaisePropertyChanged(() => IssueStatusSelectionActive);
                RaisePropertyChanged(() => IssueGeneralSelectionActive);
                RaisePropertyChanged(() => IssuePrioritySelectionActive);
                RaisePropertyChanged(() => IssueRecentChangesSelectionActive);
                RaisePropertyChanged(() => DocumentFilterTitle);

            }
        }
    }

    /// <summary>
    /// Each of these flags is true for exactly one FiltersView value, so at most one of them is
    /// true at a time; the Issue overview makes all of them false.
    /// </summary>
    public bool IsAnnotationSelectionActive => ActiveFiltersView == FiltersView.Annotation;

    public bool IsIssueSelectionActive
    {
        get => _isIssueSelectionActive;
        set => SetProperty(ref _isIssueSelectionActive, value);
    }
    

    public bool IssuePrioritySelectionActive => ActiveFiltersView == FiltersView.IssuePriority;

    public bool IssueListSelectionActive => ActiveFiltersView == FiltersView.IssueList;

    public bool IssueLocationSelectionActive => ActiveFiltersView == FiltersView.IssueLocation;

    public bool IssueAssigneeSelectionActive => ActiveFiltersView == FiltersView.IssueAssignee;

    public bool IssueStatusSelectionActive => ActiveFiltersView == FiltersView.IssueStatus;

    public bool IssueCategorySelectionActive => ActiveFiltersView == FiltersView.IssueCategory;

    public bool IssueCustomFieldSelectionActive => ActiveFiltersView == FiltersView.IssueCustomField;

    public bool IssueGeneralSelectionActive => ActiveFiltersView == FiltersView.IssueGeneral;

    public bool IssueRecentChangesSelectionActive => ActiveFiltersView == FiltersView.IssueRecentChanges;

    /// <summary>
    /// Ignores null and disabled items. A switch item is toggled in place, recounted and refreshed
    /// at once (awaited, not throttled), and it still passes through NavigateToFilterList; other
    /// items only navigate.
    /// </summary>
    public ICommand IssueSelected => _issueSelected ?? (_issueSelected = new MvxAsyncCommand<IssueFilterItemViewModel>(async vm =>
    {
        if (vm is IssueFilterItemViewModel filterVm)
        {
            if (!filterVm.Enabled)
            {
                return;
            }
            if (filterVm.IsSwitch)
            {
                vm.Selected = !vm.Selected;
                IssuesFilterService.UpdateNbFilters();
                await RefreshItems();
            }
            NavigateToFilterList(filterVm);
        }
    }));

    /// <summary>
    /// SelectedFilter is set before the view changes, so when the ActiveFiltersView setter raises
    /// DocumentFilterTitle the custom field branch can read its Name.
    /// </summary>
    private void NavigateToFilterList(IssueFilterItemViewModel filter)
    {
        IssuesFilterService.SelectedFilter = filter;

        // Switch filters do not mark a list filter as active, because they are toggled in place
        // instead of opening a list.
        if (!filter.IsSwitch)
        {
            IssuesFilterService.IssueFilterActive = true;
        }

        RefreshIssueFilterProperties();
        IsIssueSelectionActive = true;

        // FilterView values without a case here, such as Issue or Annotation, leave
        // ActiveFiltersView unchanged.
        switch (filter.FilterView)
        {
            case FiltersView.IssueCategory:
                ActiveFiltersView = FiltersView.IssueCategory;
                break;
            case FiltersView.IssueList:
                ActiveFiltersView = FiltersView.IssueList;
                break;
            case FiltersView.IssueLocation:
                ActiveFiltersView = FiltersView.IssueLocation;
                break;
            case FiltersView.IssueAssignee:
                ActiveFiltersView = FiltersView.IssueAssignee;
                break;
            case FiltersView.IssueStatus:
                ActiveFiltersView = FiltersView.IssueStatus;
                break;
            case FiltersView.IssuePriority:
                ActiveFiltersView = FiltersView.IssuePriority;
                break;
            case FiltersView.IssueGeneral:
                ActiveFiltersView = FiltersView.IssueGeneral;
                break;
            case FiltersView.IssueRecentChanges:
                ActiveFiltersView = FiltersView.IssueRecentChanges;
                break;
            case FiltersView.IssueCustomField:
                ActiveFiltersView = FiltersView.IssueCustomField;
                // Custom values are reloaded on every navigation because they depend on the chosen
                // field's FilterId.
                LoadIssueCustomValuesForSelectedField(filter);
                break;
        }
    }

    public ICommand IssueCategorySelectedCommand { get; private set; }
    public ICommand IssueTypeSelectedCommand { get; private set; }
    public ICommand IssueLocationSelectedCommand { get; private set; }
    public ICommand IssueStatusSelectedCommand { get; private set; }
    public ICommand IssueGeneralSelectedCommand { get; private set; }
    public ICommand IssueAssigneeSelectedCommand { get; private set; }
    public ICommand IssueCustomValueSelectedCommand { get; private set; }
    public ICommand IssuePrioritySelectedCommand { get; private set; }
    public ICommand IssueRecentChangesSelectedCommand { get; private set; }
    public ICommand IssueGeneralFilterSelectedCommand { get; private set; }

    /// <summary>
    /// Each command only flips the item's Selected; the matching service list is updated by that
    /// item's selection subscription, not by the command. IssueGeneralSelectedCommand and
    /// IssueGeneralFilterSelectedCommand run the same toggle.
    /// </summary>
    protected override void InitCommands()
    {
        base.InitCommands();
        IssueCategorySelectedCommand = CommandFactory.CreateCommand<SelectableIssueListItemViewModel>(item => item.Selected = !item.Selected);
        IssueTypeSelectedCommand = CommandFactory.CreateCommand<SelectableIssueListItemViewModel>(item => item.Selected = !item.Selected);
        IssueLocationSelectedCommand = CommandFactory.CreateCommand<SelectableIssueListItemViewModel>(item => item.Selected = !item.Selected);
        IssueStatusSelectedCommand = CommandFactory.CreateCommand<SelectableIssueStatusViewModel>(item => item.Selected = !item.Selected);
        IssueGeneralSelectedCommand = CommandFactory.CreateCommand<SelectableIssueGeneralViewModel>(item => item.Selected = !item.Selected);
        IssuePrioritySelectedCommand = CommandFactory.CreateCommand<SelectableIssuePriorityViewModel>(item => item.Selected = !item.Selected);
        IssueAssigneeSelectedCommand = CommandFactory.CreateCommand<SelectableIssueUserItemViewModel>(item => item.Selected = !item.Selected);
        IssueCustomValueSelectedCommand = CommandFactory.CreateCommand<SelectableIssueListItemViewModel>(item => item.Selected = !item.Selected);
        IssueGeneralFilterSelectedCommand = CommandFactory.CreateCommand<SelectableIssueGeneralViewModel>(item => item.Selected = !item.Selected);
        IssueRecentChangesSelectedCommand = CommandFactory.CreateCommand<SelectableIssueRecentChangesViewModel>(item => item.Selected = !item.Selected);
    }

    private void SubscribeToAssignees()
    {
        // Watches only the Completed status item; StartWith sends its current Selected at once, so
        // the assignee list is built as soon as this subscribes and rebuilt on every later toggle.
        // With no Completed item in IssueStatuses, nothing is emitted.
        SubscribeWithPersistence(
            IssueStatuses.Where(s => s.Status == IssueStatus.Completed)
                .Select(s =>
                    s.StatusSelectedChanged()
                        .Select(vm => vm.Selected)
                        .StartWith(s.Selected)).Merge(),
            showCompleted =>
            {
                // Snapshot taken before clearing, so that assignees dropped by the rebuild can be
                // found afterward.
                var oldAssignees = IssueAssignees.ToList();
                IssueAssignees.Clear();
                foreach (var vm in GetActiveAssignees(showCompleted).Select(u => new
                             SelectableIssueUserItemViewModel(u, IssueAssigneeFilters.Contains(u.UserId), false)))
                {
                    // Flags the entry whose Id matches the signed-in account.
                    vm.IsCurrentUser = vm.Id == AccountService.Account.Id;
                    IssueAssignees.Add(vm);
                }

                // The unassigned entry is added after the real assignees on every rebuild, and it
                // is selected if the unassigned id is in the filter list.
                IssueAssignees.Add(new SelectableIssueUserItemViewModel(IssueTrackingService.GetUnassignedUser(), IssueAssigneeFilters.Contains(Constants.IssueTracking.UnassignedUserId)));

                // A previously listed user missing from the new list must not stay in the filter
                // while hidden. Example: with showCompleted false, an entry with status Closed is
                // dropped; if that user was selected, the user's id is removed here.
                foreach (var oldAssignee in oldAssignees)
                {
                    if (IssueAssignees.All(a => a.User.UserId != oldAssignee.User.UserId))
                    {
                        // Selected is cleared first so that FilterSelected takes its remove branch
                        // for this id.
                        oldAssignee.Selected = false;
                        FilterSelected(oldAssignee, IssueAssigneeFilters, item => item.Id);
                    }
                }

                // The merged stream covers only the items just built, so it is rebuilt on every
                // pass; SynchronizationContext.Current is read when this callback runs, and
                // ObserveOn delivers the assignee changes to that context.
                _assigneeSubscription.Disposable = IssueAssignees.Select(a => a.UserSelectedChanged()).Merge()
                    .ObserveOn(SynchronizationContext.Current!)
                    .Do(a => FilterSelected(a, IssueAssigneeFilters, item => item.Id))
                    .LogException()
                    .Subscribe();
            });
    }

    /// <summary>
    /// Reads the item's key through the selector, which is compiled again on every call. A selected
    /// item whose key is missing gets it added, a deselected item whose key is present gets it
    /// removed, and any other case leaves the list as it was, so keys are never duplicated. The
    /// count is then updated and exclusivity applied.
    /// </summary>
    private void FilterSelected<T, T2>(T item, IList<T2> filters, System.Linq.Expressions.Expression<Func<T, T2>> selector) where T : SelectableItemViewModel
    {
        var id = selector.Compile()(item);
        var inList = filters.Contains(id);
        if (item.Selected == true && !inList)
        {
            filters.Add(id);
        }
        else if (item.Selected == false & inList)
        {
            filters.Remove(id);
        }

        IssuesFilterService.UpdateNbFilters();

        DeselectOtherItemsIfRequired(item);
    }

    private void DeselectOtherItemsIfRequired<T>(T item) where T : SelectableItemViewModel
    {
        // Only recent-change items are exclusive; other item types, and null, return with nothing
        // changed.
        switch (item)
        {
            case null:
                break;
            case SelectableIssueRecentChangesViewModel recentChanges:
                // Example: A is selected and the user selects B, so two are selected; every
                // selected item other than B is cleared, leaving only B. Clearing A goes through
                // A's own subscription, which removes A's key.
                if (IssueRecentChanges.Count(i => i.Selected) > 1)
                {
                    IssueRecentChanges.Where(v => v.RecentChange != recentChanges.RecentChange && v.Selected)
                        .Do(v => v.Selected = false);
                }

                break;
        }
    }

    public string DocumentFilterTitle
    {
        // Returns the title for the first active list flag; the General view has no branch here
        // and shows the generic header, as the overview does.
        get
        {
            if (IssuePrioritySelectionActive)
            {
                return Localize("document_filter_priority");
            }
            if (IssueCategorySelectionActive)
            {
                return Localize("document_filter_category");
            }
            if (IssueAssigneeSelectionActive)
            {
                return Localize("document_filter_assignee");
            }
            if (IssueStatusSelectionActive)
            {
                return Localize("document_filter_status");
            }
            if (IssueListSelectionActive)
            {
                return Localize("document_filter_list");
            }
            if (IssueLocationSelectionActive)
            {
                return Localize("document_filter_location");
            }
            if (IssueRecentChangesSelectionActive)
            {
                return Localize("document_filter_recentchanges");
            }
            if (IssueCustomFieldSelectionActive)
            {
                // Uses the custom field's name instead of a localized key; SelectedFilter was set
                // in NavigateToFilterList before this view became active.
                return IssuesFilterService.SelectedFilter.Name;
            }
            return Localize("document_filter_header");
        }
    }

    /// <summary>
    /// Keeps only the values whose FieldId matches the chosen field, marks those already in the
    /// custom value filter as selected, replaces the list, and subscribes to the new items.
    /// </summary>
    private void LoadIssueCustomValuesForSelectedField(IssueFilterItemViewModel filter)
    {
        var values = IssueTrackingService.IssueCustomValues.Where(v => v.FieldId == filter.FilterId).Select(p =>
            new SelectableIssueListItemViewModel(p, IssueCustomValueFilters.Contains(p.Id)));

        IssueCustomValues.ReplaceAll(values);

        // A new subscription is created on every load, since the merged stream covers only the
        // items that have just been built.
        SubscribeWithPersistence(IssueCustomValues.Select(p => p.IssueListSelectedChanged()).Merge(), p => FilterSelected(p, IssueCustomValueFilters, item => item.Id));
    }

    /// <summary>
    /// Statuses below zero are always excluded. Assignees whose issues are all closed count only
    /// when completed issues are shown, as IssuesFilterService counts them.
    /// </summary>
    private List<User> GetActiveAssignees(bool includeCompleted) => IssueTrackingService.IssueAssigneesWithStatus.Where(assignee => (int)assignee.Status > -1 
                                                                                                                      && (includeCompleted || assignee.Status != IssueStatus.Closed)).Select(assignee => assignee.User).ToList();
}
