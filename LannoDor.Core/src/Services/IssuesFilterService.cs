/*
 * Keeps the user's issue filter selections in observable lists, mirrors them into filter item view
 * models, counts active filters, saves and restores them per project, and decides whether an
 * annotation is filtered out. The constructor restores saved selections each time the loaded
 * project id changes. Restoring first calls SetupFiltersIfNeeded so that the hide-all item exists.
 * Each created item listens to its backing list's CollectionChanged and refreshes its displayed
 * value. One composite holds all of these subscriptions and sits in a serial disposable, so a
 * rebuild drops the previous set. UpdateNbFilters publishes two counts, and none of the collection
 * handlers call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public class IssuesFilterService : IIssuesFilterService
{
    private readonly IIssueTrackingService _issueTrackingService;
    private readonly IProjectService _projectService;
    private readonly IMvxLanguageBinder _languageBinder;
    private readonly ILoadingOverlay _loadingOverlay;
    /// <summary>
    /// When this is set and no reset is pending, a custom-value change refreshes only this item
    /// rather than every custom field item.
    /// </summary>
    public IssueFilterItemViewModel SelectedFilter { get; set; }
    /// <summary>
    /// SetupFiltersIfNeeded rebuilds this list in a fixed order: the hide-all switch, then the
    /// fixed criteria, then one item per custom field. IssueFilterHideAll and the document count
    /// both read it.
    /// </summary>
    public List<IssueFilterItemViewModel> IssueFilters { get; set; } = new();
    public ObservableList<Guid> IssueCategoryFilters { get; } = new();
    public ObservableList<IssueGeneral> IssueGeneralFilters { get; } = new();
    public ObservableList<Guid> IssueListFilters { get; } = new();
    public ObservableList<Guid> IssueLocationFilters { get; } = new();
    public ObservableList<Guid> IssueAssigneeFilters { get; } = new();
    /// <summary>
    /// Starts with the default statuses, so status is restricted from the start. UpdateNbFilters
    /// counts only how the selection differs from this set.
    /// </summary>
    public ObservableList<IssueStatus> IssueStatusFilters { get; } = new(IssueTrackingService.DefaultSelectedStatuses);
    public ObservableList<Guid> IssuePriorityFilters { get; } = new();
    public ObservableList<Guid> IssueCustomValueFilters { get; } = new();
    public ObservableList<IssueRecentChange> IssueRecentChangesFilters { get; } = new();
    /// <summary>
    /// Read only when closed issues are loaded, to decide whether the loading overlay is shown.
    /// </summary>
    public bool IssueFilterActive { get; set; } = false;
    public ISubject<bool> IssueFilterIsActive { get; set; } = new BehaviorSubject<bool>(false);

    /// <summary>
    /// Assigning a new inner disposable to a SerialDisposable disposes the one it held, so repeated
    /// setups replace handlers instead of stacking them.
    /// </summary>
    private readonly SerialDisposable _filterSubscription = new();

    public IObservable<int> GetAndObserveNbIssuesFilters() => _nbFiltersSubject;
    public IObservable<int> GetAndObserveNbIssuesFiltersForDocument() => _nbFiltersSubjectForDocument;
    /// <summary>
    /// Behavior subjects replay the latest count to each new subscriber. Both report zero until
    /// UpdateNbFilters first runs.
    /// </summary>
    private readonly ISubject<int> _nbFiltersSubject = new BehaviorSubject<int>(0);
    private readonly ISubject<int> _nbFiltersSubjectForDocument = new BehaviorSubject<int>(0);
    /// <summary>
    /// Set by ResetFilters so that the next custom-value refresh updates every custom field item;
    /// that refresh then clears it again.
    /// </summary>
    private bool _clearAll = false;

    public IObservable<bool> GetAndObserveIssueIsActive() => IssueFilterIsActive;

    public IssuesFilterService(IIssueTrackingService issueTrackingService, IProjectService projectService, IProjectBrowseService projectBrowseService, IMvxLanguageBinder languageBinder, ILoadingOverlay loadingOverlay)
    {
        _issueTrackingService = issueTrackingService;
        _projectService = projectService;
        _languageBinder = languageBinder;
        _loadingOverlay = loadingOverlay;

        // DistinctUntilChanged means a reloaded context for the same project restores nothing;
        // only a switch to a different project id does. The restore runs unawaited.
        projectBrowseService.GetAndObserveContextLoaded()
            .Select(ctx => ctx.ProjectId)
            .DistinctUntilChanged()
            .Subscribe(id => RestoreFilters(id).FireAndForget());
    }

    public void SetupFiltersIfNeeded()
    {
        // Selected is read from the current list before the list is cleared below, so a hide-all
        // choice survives a rebuild. Before the first setup the list is empty, and the switch
        // starts unselected.
        var hideAllIssuesFilter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.HideAllIssues,
            Name = Localize("document_filter_hideallissues"),
            IsSwitch = true,
            Selected = IssueFilterHideAll,
            DocumentOnly = true
        };

        // Every subscription made during this setup goes into this composite. Attaching it to the
        // serial field ends the previous setup's subscriptions.
        var subscription = new CompositeDisposable();
        subscription.DisposeWith(_filterSubscription);

        // Items start disabled while hide-all is on, which matches what the toggle handler below
        // does on later changes.
        var enabled = !IssueFilterHideAll;

        var issueCategoryFilter = CreateIssueCategoryFilter(subscription, enabled);
        var issueListFilter = CreateIssueListFilter(subscription, enabled);
        var issueLocationFilter = CreateIssueLocationFilter(subscription, enabled);
        var issueStatusFilter = CreateIssueStatusFilter(subscription, enabled);
        var issueGeneralFilter = CreateIssueGeneralFilter(subscription, enabled);
        var issuePriorityFilter = CreateIssuePriorityFilter(subscription, enabled);
        var issueAssigneeFilter = CreateIssueAssigneeFilter(subscription, enabled);
        var issueCustomFieldsFilters = CreateIssueCustomFieldsFilter(subscription, enabled);
        var issueRecentChangesFilter = CreateIssueRecentChangesFilter(subscription, enabled);

        // The order of the two AddRange calls is the display order that GetIssuesFilters
        // preserves.
        IssueFilters.Clear();
        IssueFilters.AddRange([
            hideAllIssuesFilter,
            issueGeneralFilter,
            issueStatusFilter,
            issueAssigneeFilter,
            issueListFilter,
            issueCategoryFilter,
            issuePriorityFilter,
            issueLocationFilter,
            issueRecentChangesFilter
        ]);
        IssueFilters.AddRange(issueCustomFieldsFilters);
        // Toggling hide-all disables or re-enables every other item, custom fields included. This
        // subscription belongs to the composite, so it ends at the next rebuild.
        hideAllIssuesFilter.ObserveSelected().Subscribe(selected =>
        {
            issueCategoryFilter.Enabled = !selected;
            issueAssigneeFilter.Enabled = !selected;
            issueListFilter.Enabled = !selected;
            issueLocationFilter.Enabled = !selected;
            issueStatusFilter.Enabled = !selected;
            issueGeneralFilter.Enabled = !selected;
            issuePriorityFilter.Enabled = !selected;
            issueRecentChangesFilter.Enabled = !selected;
            foreach (var f in issueCustomFieldsFilters)
            {
                f.Enabled = !selected;
            }
        }).DisposeWith(subscription);

        // Publishes counts for the selections already present, because the handlers above only
        // refresh item values.
        UpdateNbFilters();
    }

    /// <summary>
    /// Shows the pattern shared by the list-backed criteria. The item's value is set once from the
    /// current selection, a total and a title lookup, and the same call is repeated on each
    /// CollectionChanged of the backing list. The total is the number of known categories. An id
    /// with no matching category yields a null title.
    /// </summary>
    private IssueFilterItemViewModel CreateIssueCategoryFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssueCategory,
            Name = Localize("document_filter_category"),
            AllFilterLabel = Localize("document_filter_all_feminine"),
            Enabled = isEnabled
        };

        filter.SetValue(IssueCategoryFilters, _issueTrackingService.IssueCategories.Count, id => _issueTrackingService.IssueCategories.FirstOrDefault(c => c.Id == id)?.Title);

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueCategoryFilters.CollectionChanged += h,
            h => IssueCategoryFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueCategoryFilters, _issueTrackingService.IssueCategories.Count, id => _issueTrackingService.IssueCategories.FirstOrDefault(c => c.Id == id)?.Title);
        }).DisposeWith(subscription);
        return filter;
    }

    private IssueFilterItemViewModel CreateIssueAssigneeFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssueAssignee,
            Name = Localize("document_filter_assignee"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Enabled = isEnabled
        };

        // The total depends on the status selection. With Closed selected, every assignee counts.
        // Otherwise only assignees whose status is not Closed count. This is why
        // the subscription below also listens to status changes.
        filter.SetValue(IssueAssigneeFilters, IssueStatusFilters.Contains(IssueStatus.Closed) ? _issueTrackingService.IssueAssigneesWithStatus.Count : _issueTrackingService.IssueAssigneesWithStatus.Count(a => a.Status != IssueStatus.Closed),
            id => id == Constants.IssueTracking.UnassignedUserId ? Localize("issues_unassigned") : _issueTrackingService.IssueAssigneesWithStatus.Select(assigneeStatus => assigneeStatus.User).FirstOrDefault(c => c.UserId == id)?.FullName);

        // Example: with five assignees of whom two are Closed, the total is 5 when Closed is
        // selected and 3 otherwise. The unassigned id gets a localized label instead of a user
        // lookup.
        Observable.Merge(
            Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => IssueAssigneeFilters.CollectionChanged += h,
                h => IssueAssigneeFilters.CollectionChanged -= h
            ).SelectUnit(),
            Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => IssueStatusFilters.CollectionChanged += h,
                h => IssueStatusFilters.CollectionChanged -= h
            ).SelectUnit()
        ).Subscribe(_ =>
        {
            filter.SetValue(IssueAssigneeFilters, IssueStatusFilters.Contains(IssueStatus.Closed) ? _issueTrackingService.IssueAssigneesWithStatus.Count : _issueTrackingService.IssueAssigneesWithStatus.Count(a => a.Status != IssueStatus.Closed),
            id => id == Constants.IssueTracking.UnassignedUserId ? Localize("issues_unassigned") : _issueTrackingService.IssueAssigneesWithStatus.Select(assigneeStatus => assigneeStatus.User).FirstOrDefault(c => c.UserId == id)?.FullName);
        }).DisposeWith(subscription);

        return filter;
    }

    /// <summary>
    /// Same pattern as categories. The total counts the issue types, and titles come from them.
    /// </summary>
    private IssueFilterItemViewModel CreateIssueListFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssueList,
            Name = Localize("document_filter_list"),
            AllFilterLabel = Localize("document_filter_all_feminine"),
            Enabled = isEnabled
        };

        filter.SetValue(IssueListFilters, _issueTrackingService.IssueTypes.Count, id => _issueTrackingService.IssueTypes.FirstOrDefault(c => c.Id == id)?.Title);

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueListFilters.CollectionChanged += h,
            h => IssueListFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueListFilters, _issueTrackingService.IssueTypes.Count, id => _issueTrackingService.IssueTypes.FirstOrDefault(c => c.Id == id)?.Title);
        }).DisposeWith(subscription);
        return filter;
    }

    /// <summary>
    /// Same pattern as categories, with the total and titles taken from the issue locations.
    /// </summary>
    private IssueFilterItemViewModel CreateIssueLocationFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssueLocation,
            Name = Localize("document_filter_location"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Enabled = isEnabled
        };

        filter.SetValue(IssueLocationFilters, _issueTrackingService.IssueLocations.Count, id => _issueTrackingService.IssueLocations.FirstOrDefault(c => c.Id == id)?.Title);

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueLocationFilters.CollectionChanged += h,
            h => IssueLocationFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueLocationFilters, _issueTrackingService.IssueLocations.Count, id => _issueTrackingService.IssueLocations.FirstOrDefault(c => c.Id == id)?.Title);
        }).DisposeWith(subscription);
        return filter;
    }

    private IssueFilterItemViewModel CreateIssueStatusFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssueStatus,
            Name = Localize("document_filter_status"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Enabled = isEnabled
        };

        // The total is every IssueStatus member minus the ignored statuses. Each label key joins
        // the enum type name and the member name with an underscore, so each member needs a
        // matching localization entry.
        filter.SetValue(IssueStatusFilters, Enum.GetValues(typeof(IssueStatus)).OfType<IssueStatus>().Except(IssueTrackingService.IgnoredStatuses).Count(), status =>
        {
            var t = status.GetType();
            var name = Enum.GetName(t, status);
            return Localize($"{t.Name}_{name}");
        });

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueStatusFilters.CollectionChanged += h,
            h => IssueStatusFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueStatusFilters, Enum.GetValues(typeof(IssueStatus)).OfType<IssueStatus>().Except(IssueTrackingService.IgnoredStatuses).Count(), status =>
            {
                var t = status.GetType();
                var name = Enum.GetName(t, status);
                return Localize($"{t.Name}_{name}");
            });

            // Runs after the value refresh, so selecting Closed starts loading closed issues when
            // they are not loaded yet.
            TriggerClosedIssuesLoadIfNeeded();
        }).DisposeWith(subscription);
        return filter;
    }

    private IssueFilterItemViewModel CreateIssueGeneralFilter(CompositeDisposable subscription, bool isEnabled)
    {
        // IssuesOnly keeps this item out of the document view. Its total is the number of
        // IssueGeneral members, labelled with the same type-and-member key scheme as statuses.
        var filter = new IssueFilterItemViewModel()
        {
            IssuesOnly = true,
            FilterView = FiltersView.IssueGeneral,
            Name = Localize("issue_filter_header_general"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Selected = false,
            Enabled = isEnabled
        };

        filter.SetValue(IssueGeneralFilters, Enum.GetValues(typeof(IssueGeneral)).OfType<IssueGeneral>().Count(), general =>
        {
            var t = general.GetType();
            var name = Enum.GetName(t, general);
            return Localize($"{t.Name}_{name}");
        });

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueGeneralFilters.CollectionChanged += h,
            h => IssueGeneralFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueGeneralFilters, Enum.GetValues(typeof(IssueGeneral)).OfType<IssueGeneral>().Count(), general =>
            {
                var t = general.GetType();
                var name = Enum.GetName(t, general);
                return Localize($"{t.Name}_{name}");
            });
        }).DisposeWith(subscription);
        return filter;
    }

    private IssueFilterItemViewModel CreateIssuePriorityFilter(CompositeDisposable subscription, bool isEnabled)
    {
        var filter = new IssueFilterItemViewModel()
        {
            FilterView = FiltersView.IssuePriority,
            Name = Localize("document_filter_priority"),
            AllFilterLabel = Localize("document_filter_all_feminine"),
            Enabled = isEnabled
        };

        filter.SetValue(IssuePriorityFilters, _issueTrackingService.IssuePriorities.Count, id => _issueTrackingService.IssuePriorities.FirstOrDefault(c => c.Id == id)?.DisplayName);

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssuePriorityFilters.CollectionChanged += h,
            h => IssuePriorityFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssuePriorityFilters, _issueTrackingService.IssuePriorities.Count, id => _issueTrackingService.IssuePriorities.FirstOrDefault(c => c.Id == id)?.DisplayName);
        }).DisposeWith(subscription);
        return filter;
    }

    private IssueFilterItemViewModel CreateIssueRecentChangesFilter(CompositeDisposable subscription, bool isEnabled)
    {
        // IssuesOnly keeps this item out of the document view. The backing list can hold several
        // values, but PersistFilters saves only the first and RestoreFilters restores at most one.
        var filter = new IssueFilterItemViewModel()
        {
            IssuesOnly = true,
            FilterView = FiltersView.IssueRecentChanges,
            Name = Localize("issue_filter_header_recentchanges"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Selected = false,
            Enabled = isEnabled
        };

        filter.SetValue(IssueRecentChangesFilters, Enum.GetValues(typeof(IssueRecentChange)).OfType<IssueRecentChange>().Count(), recentChanges =>
        {
            var t = recentChanges.GetType();
            var name = Enum.GetName(t, recentChanges);
            return Localize($"{t.Name}_{name}");
        });

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueRecentChangesFilters.CollectionChanged += h,
            h => IssueRecentChangesFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            filter.SetValue(IssueRecentChangesFilters, Enum.GetValues(typeof(IssueRecentChange)).OfType<IssueRecentChange>().Count(), recentChanges =>
            {
                var t = recentChanges.GetType();
                var name = Enum.GetName(t, recentChanges);
                return Localize($"{t.Name}_{name}");
            });
        }).DisposeWith(subscription);
        return filter;
    }

    private List<IssueFilterItemViewModel> CreateIssueCustomFieldsFilter(CompositeDisposable subscription, bool isEnabled)
    {
        // Creates one item per custom field and tags it with the field id in FilterId.
        // SetFilterListValue uses that id to pick this field's values out of the single shared
        // custom value selection.
        var fieldsFilter = _issueTrackingService.IssueCustomFields.Select(field => new IssueFilterItemViewModel()
        {
            FilterId = field.Id,
            FilterView = FiltersView.IssueCustomField,
            Name = field.Title,
            AllFilterLabel = Localize("document_filter_all_masculine"),
            Enabled = isEnabled,
        }).ToList();

        // All custom fields share one selection list, so a change can affect any of them. When a
        // filter is selected and no reset is pending, only that item is refreshed; otherwise every
        // custom field item is.
        void UpdateFieldsFilter()
        {
            if (SelectedFilter != null && !_clearAll)
            {
                SetFilterListValue(SelectedFilter);
            }
            else
            {
                foreach (var f in fieldsFilter)
                {
                    SetFilterListValue(f);
                }
            }

            // Cleared after either branch, so a clear-all request affects exactly one refresh.
            _clearAll = false;
        }

        // Gives the items their initial values before any change event arrives.
        UpdateFieldsFilter();

        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
            h => IssueCustomValueFilters.CollectionChanged += h,
            h => IssueCustomValueFilters.CollectionChanged -= h
        ).SelectUnit().Subscribe(_ =>
        {
            UpdateFieldsFilter();
        }).DisposeWith(subscription);

        return fieldsFilter;
    }

    private void SetFilterListValue(IssueFilterItemViewModel filter)
    {
        // Safe() lets a null value collection act as empty here. The total on the last line counts
        // over the same collection directly.
        var customValues = _issueTrackingService.IssueCustomValues.Safe().Where(v => v.FieldId == filter.FilterId);
        // Pairs each value of this field with each selected id and keeps the pairs that are equal,
        // which gives the selected ids that belong to this field. Example: the field has values A
        // and B, and the selection holds A and C, where C belongs to another field. The item then
        // shows A out of a total of 2.
        var validCustomValue = customValues.SelectMany(value => IssueCustomValueFilters, (value, item) => new { value, item }).Where(a => a.item == a.value.Id).Select(a => a.item).ToList();
        // The title lookup is limited to this field's values, so an id from another field yields
        // null.
        filter.SetValue(validCustomValue, _issueTrackingService.IssueCustomValues.Count(v => v.FieldId == filter.FilterId), id => _issueTrackingService.IssueCustomValues.Where(v => v.FieldId == filter.FilterId).FirstOrDefault(c => c.Id == id)?.Title);
    }

    /// <summary>
    /// Adds up the active selections and pushes two variants, one for the document view and one for
    /// the issue list. Call it after changing selections, since list changes do not trigger it.
    /// </summary>
    public void UpdateNbFilters()
    {
        var nbFilters = IssuePriorityFilters.Count;
        nbFilters += IssueAssigneeFilters.Count;
        nbFilters += IssueListFilters.Count;
        nbFilters += IssueLocationFilters.Count;
        nbFilters += IssueCustomValueFilters.Count;
        nbFilters += IssueCategoryFilters.Count;
        nbFilters += IssueRecentChangesFilters.Count;
        // Status counts its symmetric difference with the defaults. Example: with defaults {S1,
        // S2} and a selection {S1, S3}, S3 is extra and S2 is missing, so status adds 2. The
        // default selection adds 0.
        nbFilters += IssueStatusFilters.Except(IssueTrackingService.DefaultSelectedStatuses).Count();
        nbFilters += IssueTrackingService.DefaultSelectedStatuses.Except(IssueStatusFilters).Count();
        // The document count also adds every item whose Selected flag is set, such as the hide-all
        // switch.
        _nbFiltersSubjectForDocument.OnNext(nbFilters + IssueFilters.Count(f => f.Selected));
        // The issue-list count adds the general selections instead of the selected items.
        _nbFiltersSubject.OnNext(nbFilters + IssueGeneralFilters.Count);
    }

    /// <summary>
    /// _clearAll must be set before the custom values are cleared, because the CollectionChanged
    /// event that clearing raises is what reads it.
    /// </summary>
    public void ResetFilters()
    {
        _clearAll = true;
        // Deselects every item, hide-all included, before the selections are cleared.
        IssueFilters.Do(f => f.Selected = false);
        ResetFiltersContext();
    }

    /// <summary>
    /// Returns the selections to their starting state without touching the items' Selected flags.
    /// Status goes back to the defaults rather than to empty, because an empty status list would
    /// let every status through.
    /// </summary>
    public void ResetFiltersContext()
    {
        IssueListFilters.Clear();
        IssueLocationFilters.Clear();
        IssueCategoryFilters.Clear();
        IssueAssigneeFilters.Clear();
        IssuePriorityFilters.Clear();
        IssueCustomValueFilters.Clear();
        IssueStatusFilters.ReplaceAll(IssueTrackingService.DefaultSelectedStatuses);
        IssueGeneralFilters.ReplaceAll([]);
        IssueRecentChangesFilters.ReplaceAll([]);
        UpdateNbFilters();
    }

    /// <summary>
    /// Runs from the constructor's project-change subscription and is not awaited there.
    /// </summary>
    private async Task RestoreFilters(Guid projectId)
    {
        var settings = await _projectService.GetSettings(projectId);
        var filters = settings.AnnotationFilterSettings;
        // Without saved filter settings nothing is rebuilt or changed, so the current selections
        // stay.
        if (filters == null) return;

        // Setup must come first so the hide-all item exists for the overload below to select.
        SetupFiltersIfNeeded();
        
        RestoreFilters(filters);
    }

    /// <summary>
    /// Each ReplaceAll fires the matching CollectionChanged handler, which refreshes the item built
    /// during setup. Safe() turns missing saved arrays into empty selections.
    /// </summary>
    private void RestoreFilters(AnnotationFilterSettings filters)
    {
        var hideAllIssueFilter = IssueFilters.FirstOrDefault(f => f.FilterView == FiltersView.HideAllIssues);
        if (hideAllIssueFilter != null) hideAllIssueFilter.Selected = filters.HideAllIssues;

        IssueListFilters.ReplaceAll(filters.SelectedIssueLists.Safe());

        IssueLocationFilters.ReplaceAll(filters.SelectedIssueLocations.Safe());

        IssueCategoryFilters.ReplaceAll(filters.SelectedIssueCategories.Safe());

        // An empty or missing saved status list falls back to the defaults, which keeps an empty
        // list from lifting the status restriction.
        IssueStatusFilters.ReplaceAll(
            filters.SelectedIssueStatus.Safe().Any() ? filters.SelectedIssueStatus.Safe() : new ObservableList<LannoDor.Client.Entities.IssueTracking.IssueStatus>(IssueTrackingService.DefaultSelectedStatuses)
        );
        IssuePriorityFilters.ReplaceAll(filters.SelectedIssuePriorities.Safe());

        IssueCustomValueFilters.ReplaceAll(filters.SelectedIssueCustomValues.Safe());

        IssueGeneralFilters.ReplaceAll(filters.SelectedIssueGeneralFilters.Safe());

        IssueAssigneeFilters.ReplaceAll(filters.SelectedIssueAssignees.Safe());

        // Only one recent change is stored, so the list is cleared and receives at most that
        // single value.
        IssueRecentChangesFilters.Clear();
        if (filters.SelectedIssueRecentChange.HasValue)
            IssueRecentChangesFilters.Add(filters.SelectedIssueRecentChange.Value);

        // Needed because the ReplaceAll calls above only refresh item values and do not recompute
        // the counts.
        UpdateNbFilters();
    }

    /// <summary>
    /// Reads the project's settings and replaces the whole filter settings object. The two
    /// annotation flags come from the caller, while the hide-all-issues flag comes from the switch
    /// item.
    /// </summary>
    public async Task PersistFilters(Guid projectId, bool hideAllAnnotation, bool onlyMyAnnotation)
    {
        var settings = await _projectService.GetSettings(projectId);

        settings.AnnotationFilterSettings = new AnnotationFilterSettings
        {
            HideAll = hideAllAnnotation,
            HideAllExceptMine = onlyMyAnnotation,
            HideAllIssues = IssueFilterHideAll,
            SelectedIssueGeneralFilters = IssueGeneralFilters.ToArray(),
            SelectedIssueCategories = IssueCategoryFilters.ToArray(),
            SelectedIssueLists = IssueListFilters.ToArray(),
            SelectedIssueLocations = IssueLocationFilters.ToArray(),
            SelectedIssueStatus = IssueStatusFilters.ToArray(),
            SelectedIssuePriorities = IssuePriorityFilters.ToArray(),
            SelectedIssueCustomValues = IssueCustomValueFilters.ToArray(),
            SelectedIssueAssignees = IssueAssigneeFilters.ToArray()
        };

        // The saved setting holds a single recent change, so only the first selected value is
        // kept, and null is stored when none is selected.
        if (IssueRecentChangesFilters.Any())
        {
            settings.AnnotationFilterSettings.SelectedIssueRecentChange = IssueRecentChangesFilters.FirstOrDefault();
        }
        else
        {
            settings.AnnotationFilterSettings.SelectedIssueRecentChange = null;
        }

        await _projectService.SetSettings(settings);
    }

    /// <summary>
    /// Each Apply method returns true when its criterion excludes the annotation. By De Morgan the
    /// expression equals hide-all OR any of the six criterion checks OR the custom value check. The
    /// result is true as soon as hide-all is on or any single criterion rejects the annotation.
    /// </summary>
    public bool FilterAnnotationForVisibility(AnnotationViewModel annotation) => !(!IssueFilterHideAll && !ApplyIssueCategoryFilter(annotation) && !ApplyIssuePriorityFilter(annotation) && !ApplyIssueAssigneeFilter(annotation) &&
            !ApplyIssueListFilter(annotation) && !ApplyIssueLocationFilter(annotation) && !ApplyIssueStatusFilter(annotation)) || ApplyIssueCustomValueFilter(annotation);

    /// <summary>
    /// An empty selection excludes nothing, and the other Apply methods follow the same convention.
    /// The match uses the issue's UserStatus.
    /// </summary>
    private bool ApplyIssueStatusFilter(AnnotationViewModel annotation)
    {
        if (!IssueStatusFilters.Any()) return false;

        return !IssueStatusFilters.Contains(annotation.Issue.UserStatus);
    }

    private bool ApplyIssueListFilter(AnnotationViewModel annotation)
    {
        if (!IssueListFilters.Any()) return false;

        // Once any list is selected, an issue with no type is always excluded.
        return annotation.Issue.IssueType == null || !IssueListFilters.Contains(annotation.Issue.IssueType.Id);
    }

    private bool ApplyIssueLocationFilter(AnnotationViewModel annotation)
    {
        if (!IssueLocationFilters.Any()) return false;

        // Once any location is selected, an issue with no location is always excluded.
        return annotation.Issue.IssueLocation == null || !IssueLocationFilters.Contains(annotation.Issue.IssueLocation.Id);
    }

    /// <summary>
    /// Values of the same field combine with OR, and fields combine with AND. Example: the
    /// selection holds A1 and A2 from field A and B1 from field B. An issue with A2 and B1 passes,
    /// while an issue with A1 and B2 is excluded.
    /// </summary>
    private bool ApplyIssueCustomValueFilter(AnnotationViewModel annotation)
    {
        if (IssueCustomValueFilters.None())
            return false;

        return !_issueTrackingService.IssueCustomValues.Where(v => IssueCustomValueFilters.Contains(v.Id)).Select(v => v.FieldId).Distinct().All(f =>
        {
            // An issue with no relation for a selected field falls back to a placeholder id, which
            // must itself be in the selection for the issue to pass.
            var fieldValueRelation = annotation.Issue.FieldValueRelations.FirstOrDefault(r => r.FieldId == f);
            return IssueCustomValueFilters.Contains(fieldValueRelation?.ValueId ?? Guid.Empty);
        });
    }

    private bool ApplyIssuePriorityFilter(AnnotationViewModel annotation)
    {
        if (!IssuePriorityFilters.Any()) return false;

        // Matches on the priority id. An empty selection lets every priority through.
        return !IssuePriorityFilters.Contains(annotation.Issue.IssuePriority.Id);
    }

    private bool ApplyIssueCategoryFilter(AnnotationViewModel annotation)
    {
        if (!IssueCategoryFilters.Any()) return false;

        // Matches on the category id. An empty selection lets every category through.
        return !IssueCategoryFilters.Contains(annotation.Issue.Category.Id);
    }

    private bool ApplyIssueAssigneeFilter(AnnotationViewModel annotation)
    {
        // && binds tighter than ||. The annotation is kept when no assignee is selected, or when
        // the issue has no tasks and the unassigned id is selected.
        if (IssueAssigneeFilters.None() || annotation.Issue.Tasks.None() && IssueAssigneeFilters.Any(assigneUserId => assigneUserId == Constants.IssueTracking.UnassignedUserId))
        {
            return false;
        }
        
        // An issue without tasks is excluded once the check above has ruled out the unassigned
        // case.
        if (annotation.Issue.Tasks.None())
        {
            return true;   
        }

        // The annotation is kept if any selected id matches any task. A task with no assignee
        // matches only the unassigned id.
        return !IssueAssigneeFilters.Any(issueAssigneeFilter => annotation.Issue.Tasks.Any(t => t.Assignee == null ? issueAssigneeFilter == Constants.IssueTracking.UnassignedUserId : t.Assignee.UserId == issueAssigneeFilter));
    }

    /// <summary>
    /// Derived from the switch item's Selected flag. It is false before the first setup because the
    /// list is empty then.
    /// </summary>
    public bool IssueFilterHideAll => IssueFilters.Any(l => l.FilterView == FiltersView.HideAllIssues && l.Selected);

    /// <summary>
    /// The document view drops IssuesOnly items (general, recent changes), and the other view drops
    /// DocumentOnly items (hide-all). Each call returns a new list holding the same item instances.
    /// </summary>
    public ObservableList<IssueFilterItemViewModel> GetIssuesFilters(bool isDocumentView) => new(IssueFilters.Where(filter => isDocumentView ? !filter.IssuesOnly : !filter.DocumentOnly));

    private string Localize(string key) => _languageBinder.GetText(key);

    private void TriggerClosedIssuesLoadIfNeeded()
    {
        // Loads only once Closed is selected and closed issues are not loaded yet. The load is
        // started without awaiting it.
        if (IssueStatusFilters.Contains(IssueStatus.Closed) && !_issueTrackingService.ClosedIssuesLoaded)
        {
            LoadClosedIssuesWithProgressAsync().FireAndForget();
        }
    }

    /// <summary>
    /// The overlay is shown only while IssueFilterActive is true.
    /// </summary>
    private async Task LoadClosedIssuesWithProgressAsync()
    {
        IDisposable loadingDisposable = null;
        try
        {
            if (IssueFilterActive)
            {
                loadingDisposable = _loadingOverlay.Show(false, true, Localize("issues_loading_closed"));
            }

            await _issueTrackingService.LoadClosedIssuesAsync();
        }
        finally
        {
            // Disposing in finally removes the overlay even if the load throws. When no overlay
            // was shown, the variable stays null and nothing is disposed.
            loadingDisposable?.Dispose();
        }
    }
}
