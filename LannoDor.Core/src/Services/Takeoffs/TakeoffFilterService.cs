/*
 * Keeps the takeoff filter state for the loaded project and decides which smart path annotations a
 * hide rule applies to. The constructor watches project context loads, and each new project id
 * runs RestoreFilters, which reads the saved settings, rebuilds the five filter items through
 * SetupFiltersIfNeeded and reapplies the saved selections. The three id lists for templates,
 * labels and tags are the shared state: every change to them re-runs the matching item's SetValue,
 * FilterAnnotationForVisibility reads them, and PersistFilters writes them back to the project
 * settings. After any change, UpdateNbFilters must be called to push a new count to observers.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using AnnotationType = LannoDor.Client.Entities.Annotations.AnnotationType;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Takeoffs;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Filters;
using LannoDor.Core.ViewModels.Takeoffs;
using LannoDor.Core.ViewModels.Viewer.Popovers;

namespace LannoDor.Core.Services.Takeoffs;

public class TakeoffFilterService : ITakeoffFilterService
{
    private readonly ISmartPathService _smartPathService;
    private readonly IProjectService _projectService;
    /// <summary>
    /// Set by each SetupFiltersIfNeeded call; PersistFilters writes settings to this project, not
    /// to the last one restored.
    /// </summary>
    private Guid _currentProject;
    public ISubject<bool> TakeoffFilterIsActive { get; set; } = new BehaviorSubject<bool>(false);

    public List<FilterItemViewModel> TakeoffFilters { get; set; } = new();

    /// <summary>
    /// Selected ids per category; an empty list places no restriction, because each Apply*Filter
    /// method first checks Any().
    /// </summary>
    public ObservableList<int> TakeoffTemplateFilters { get; } = new();
    public ObservableList<int> TakeoffLabelFilters { get; } = new();
    public ObservableList<int> TakeoffTagFilters { get; } = new();

    /// <summary>
    /// Until SetupFiltersIfNeeded has filled TakeoffFilters, this and the next property are false.
    /// </summary>
    public bool TakeoffFiltersHideAllAnnotations => TakeoffFilters.Any(
        l =>
            l.FilterView == FiltersView.HideAllTakeoffAnnotations && l.Selected);

    public bool TakeoffFiltersHideAllTakeoffs => TakeoffFilters.Any(
        l => l.FilterView == FiltersView.HideAllTakeoffs && l.Selected);

    public bool TakeoffFiltersActive { get; set; }
    /// <summary>
    /// As a BehaviorSubject it hands new subscribers the latest value, which starts as false.
    /// </summary>
    public ISubject<bool> TakeoffFiltersIsActive { get; set; } = new BehaviorSubject<bool>(false);

    /// <summary>
    /// Holds the subscriptions of the latest setup; in Rx, giving a SerialDisposable a new
    /// disposable disposes the one it held before.
    /// </summary>
    private readonly SerialDisposable _filterSubscription = new();
    /// <summary>
    /// Starts at 0 and replays the last count to each new subscriber of
    /// GetAndObserveNbTakeoffFilters.
    /// </summary>
    private readonly ISubject<int> _nbFiltersSubject = new BehaviorSubject<int>(0);
    private bool _clearAll = false;

    public TakeoffFilterService(
        ISmartPathService smartPathService,
        IProjectService projectService,
        IProjectBrowseService projectBrowseService)
    {
        _smartPathService = smartPathService;
        _projectService = projectService;
        // DistinctUntilChanged skips a restore when the same project loads again; the restore task
        // is started without being awaited here.
        projectBrowseService.GetAndObserveContextLoaded()
            .Select(ctx => ctx.ProjectId)
            .DistinctUntilChanged()
            .Subscribe(id => RestoreFilters(id).FireAndForget());
    }

    public IObservable<bool> GetAndObserveTakeoffFiltersIsActive()
    {
        return TakeoffFiltersIsActive;
    }


    public IObservable<int> GetAndObserveNbTakeoffFilters()
    {
        return _nbFiltersSubject;
    }


    /// <summary>
    /// Rebuilds every filter item on each call, whatever the name suggests.
    /// </summary>
    public async Task SetupFiltersIfNeeded(Guid projectId)
    {
        _currentProject = projectId;
        var takeoffHideAllannotationFilter = new FilterItemViewModel
        {
            FilterView = FiltersView.HideAllTakeoffAnnotations,
            Name = Localize("document_filter_hideallannotations"),
            IsSwitch = true,
            Selected = TakeoffFiltersHideAllAnnotations
        };

        var takeoffHideAllTakeoffsFilter = new FilterItemViewModel
        {
            FilterView = FiltersView.HideAllTakeoffs,
            Name = Localize("document_filter_hidealltakeoffs"),
            IsSwitch = true,
            Selected = TakeoffFiltersHideAllTakeoffs
        };

        CompositeDisposable subscription = [];

        // Setting the new composite here should release the list watchers of the previous setup,
        // so they no longer update items that are discarded.
        subscription.DisposeWith(_filterSubscription);

        // The three lookups run one after another; while hide-all-takeoffs is selected, the list
        // filters start disabled.
        var takeoffTemplateFilter = await CreateTakeoffTemplateFilter(subscription, projectId, !TakeoffFiltersHideAllTakeoffs);

        var takeoffLabelNameFilter = await CreateTakeoffLabelNameFilter(subscription, projectId, !TakeoffFiltersHideAllTakeoffs);

        var takeoffTagNameFilter = await CreateTakeoffTagNameFilter(subscription, projectId, !TakeoffFiltersHideAllTakeoffs);

        // Clearing only after the awaits keeps the old items in place until the new ones are
        // ready.
        TakeoffFilters.Clear();
        TakeoffFilters.AddRange([
            takeoffHideAllannotationFilter, 
            takeoffHideAllTakeoffsFilter,
            takeoffTemplateFilter,
            takeoffLabelNameFilter,
            takeoffTagNameFilter
        ]);

        // Keeps the three list filters' Enabled as the inverse of the hide-all-takeoffs switch
        // each time it changes.
        takeoffHideAllTakeoffsFilter.ObserveSelected().Subscribe(
            selected =>
            {
                takeoffTemplateFilter.Enabled = !selected;
                takeoffLabelNameFilter.Enabled = !selected;
                takeoffTagNameFilter.Enabled = !selected;
            }
        ).DisposeWith(subscription);

        UpdateNbFilters();
    }


    private async Task<FilterItemViewModel> CreateTakeoffTemplateFilter(CompositeDisposable subscription,
        Guid projectId,
        bool isEnabled)
    {
        var filter = new FilterItemViewModel
        {
            FilterView = FiltersView.TakeoffTemplates,
            Name = Localize("document_filter_takeoff_template"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            IsSwitch = false,
            Enabled = isEnabled
        };

        // A snapshot taken once per setup; ids selected later are named from this array, and an
        // unknown id resolves to a null name.
        TakeoffTemplate[] templates = await _smartPathService.GetProjectTakeoffTemplates(projectId);

        void UpdateTakeoffTemplateFilter()
        {
            // Passes the selected ids, the total number of choices and a resolver from id to
            // display name.
            filter.SetValue(TakeoffTemplateFilters, templates.Length, takeoffTemplate =>
                templates.FirstOrDefault(c => c.Id == takeoffTemplate)?.Name);
        }

        UpdateTakeoffTemplateFilter();

        // Add, remove, clear and replace events all re-run the update; the watcher lives until the
        // composite is disposed.
        Observable
            .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => TakeoffTemplateFilters.CollectionChanged += h, h => TakeoffTemplateFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateTakeoffTemplateFilter())
            .DisposeWith(subscription);

        return filter;
    }

    private async Task<FilterItemViewModel> CreateTakeoffLabelNameFilter(CompositeDisposable subscription,
        Guid projectId,
        bool isEnabled)
    {
        var filter = new FilterItemViewModel
        {
            FilterView = FiltersView.TakeoffLabelName,
            Name = Localize("document_filter_takeoff_label_name"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            IsSwitch = false,
            Enabled = isEnabled
        };

        SmartPathLabel[] labels = await _smartPathService.GetProjectTakeoffLabels(projectId);

        void UpdateTakeoffLabelNameFilter()
        {
            // Labels are matched on LabelId.
            filter.SetValue(TakeoffLabelFilters, labels.Length, labelId => labels.FirstOrDefault(c => c.LabelId == labelId)?.LabelName);
        }

        UpdateTakeoffLabelNameFilter();

        Observable
            .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => TakeoffLabelFilters.CollectionChanged += h, h => TakeoffLabelFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateTakeoffLabelNameFilter())
            .DisposeWith(subscription);

        return filter;
    }

    private async Task<FilterItemViewModel> CreateTakeoffTagNameFilter(CompositeDisposable subscription,
        Guid projectId,
        bool isEnabled)
    {
        var filter = new FilterItemViewModel
        {
            FilterView = FiltersView.TakeoffTagName,
            Name = Localize("document_filter_takeoff_tag_name"),
            AllFilterLabel = Localize("document_filter_all_masculine"),
            IsSwitch = false,
            Enabled = isEnabled
        };

        SmartPathLabel[] tags = await _smartPathService.GetProjectTakeoffTags(projectId);

        void UpdateTakeoffTagNameFilter()
        {
            // Tags use the SmartPathLabel type as well and are matched on LabelId.
            filter.SetValue(TakeoffTagFilters, tags.Length, tagId => tags.FirstOrDefault(c => c.LabelId == tagId)?.LabelName);
        }

        UpdateTakeoffTagNameFilter();

        Observable
            .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(h => TakeoffTagFilters.CollectionChanged += h, h => TakeoffTagFilters.CollectionChanged -= h)
            .SelectUnit()
            .Subscribe(_ => UpdateTakeoffTagNameFilter())
            .DisposeWith(subscription);

        return filter;
    }

    public void UpdateNbFilters()
    {
        // Example: 2 templates, 1 label and no tags selected, with hide-all-takeoffs on, gives 3 +
        // 1 = 4.
        int nbFilters = TakeoffTemplateFilters.Count() + TakeoffLabelFilters.Count() + TakeoffTagFilters.Count();
        _nbFiltersSubject.OnNext(nbFilters + TakeoffFilters.Count(f => f.Selected));
    }

    private string Localize(string key)
    {
        // Resolves the language binder from the MvvmCross container on every call.
        return Mvx.IoCProvider.Resolve<IMvxLanguageBinder>().GetText(key);
    }

    public ObservableList<FilterItemViewModel> GetTakeoffFilters()
    {
        return new ObservableList<FilterItemViewModel>(TakeoffFilters);
    }

    public void ResetFilters()
    {
        _clearAll = true;

        // Turning hide-all-takeoffs off also re-enables the list filters through the subscription
        // set up above.
        TakeoffFilters.Do(f => f.Selected = false);
        ResetFiltersContext();
    }

    /// <summary>
    /// Leaves the switch items as they are; each Clear raises CollectionChanged, so the list items
    /// refresh their values.
    /// </summary>
    public void ResetFiltersContext()
    {
        TakeoffTemplateFilters.Clear();
        TakeoffLabelFilters.Clear();
        TakeoffTagFilters.Clear();
        UpdateNbFilters();
    }

    /// <summary>
    /// Reads the current settings and replaces the whole takeoff section before saving, so other
    /// settings are kept.
    /// </summary>
    public async Task PersistFilters()
    {
        ProjectSettings settings = await _projectService.GetSettings(_currentProject);

        settings.TakeoffFilterSettings = new TakeoffFilterSettings
        {
            HideAllAnnotations = TakeoffFiltersHideAllAnnotations,
            HideAllTakeoffs = TakeoffFiltersHideAllTakeoffs,
            SelectedTakeoffTemplates = TakeoffTemplateFilters.ToArray(),
            SelectedTakeoffLabels = TakeoffLabelFilters.ToArray(),
            SelectedTakeoffTags = TakeoffTagFilters.ToArray()
        };

        await _projectService.SetSettings(settings);
    }

    /// <summary>
    /// Returns true when a hide rule applies; an annotation of type Takeoff is governed only by the
    /// hide-all-annotations switch.
    /// </summary>
    public bool FilterAnnotationForVisibility(SmartPathAnnotationViewModel smartPathAnnotation)
    {
        if (smartPathAnnotation.AnnotationType == AnnotationType.Takeoff)
        {
            return ApplyTakeoffAnnotationFilter(smartPathAnnotation);
        }

        // By De Morgan's law this is the OR of the four rules. Example: with templates [5] and an
        // annotation on template 7, the template rule is true, so the result is true.
        return !(!ApplyTakeoffFilter(smartPathAnnotation) &&
               !ApplyTakeoffTemplateFilter(smartPathAnnotation) &&
               !ApplyTakeoffLabelFilter(smartPathAnnotation) &&
               !ApplyTakeoffTagFilter(smartPathAnnotation));
    }

    private bool ApplyTakeoffAnnotationFilter(SmartPathAnnotationViewModel annotation)
    {
        return TakeoffFiltersHideAllAnnotations &&
               annotation.AnnotationType == AnnotationType.Takeoff;
    }

    private bool ApplyTakeoffFilter(SmartPathAnnotationViewModel annotation)
    {
        // Revision clouds are exempt from hide-all-takeoffs.
        return TakeoffFiltersHideAllTakeoffs && annotation.AnnotationType != AnnotationType.RevisionCloud;
    }

    private bool ApplyTakeoffTemplateFilter(SmartPathAnnotationViewModel annotation)
    {
        // Applies while any template is selected and the annotation's template id matches none of
        // them; an annotation without geometry gives a null id and always counts as unmatched.
        return TakeoffTemplateFilters.Any() &&
               TakeoffTemplateFilters.All(t => t != annotation.SmartPathGeometry?.TakeoffTemplateId);
    }

    private bool ApplyTakeoffLabelFilter(SmartPathAnnotationViewModel annotation)
    {
        // A null geometry yields null, and null != false is true, so such annotations count as
        // lacking every label. Example: selected labels [3,4] and annotation labels {4}: for 4 the
        // inner All is false, so the rule is false.
        return TakeoffLabelFilters.Any() &&
               TakeoffLabelFilters.All(t =>
                   annotation.SmartPathGeometry?.Labels.All(l => l.LabelId != t) != false);
    }

    private bool ApplyTakeoffTagFilter(SmartPathAnnotationViewModel annotation)
    {
        // Same logic as labels: the rule applies only when the annotation carries none of the
        // selected tags.
        return TakeoffTagFilters.Any() &&
               TakeoffTagFilters.All(t =>
                   annotation.SmartPathGeometry?.Tags.All(l => l.LabelId != t) != false);
    }

    private async Task RestoreFilters(Guid projectId)
    {
        ProjectSettings settings = await _projectService.GetSettings(projectId);
        TakeoffFilterSettings? filters = settings.TakeoffFilterSettings;
        // Without saved takeoff settings nothing is rebuilt, and the current items and lists stay
        // as they are.
        if (filters == null)
        {
            return;
        }

        // Setup must come first so that the switch items exist for the lookups in the overload
        // below.
        await SetupFiltersIfNeeded(projectId);

        RestoreFilters(filters);
    }

    private void RestoreFilters(TakeoffFilterSettings filters)
    {
        FilterItemViewModel? takeoffAnnotationFilter =
            TakeoffFilters.FirstOrDefault(f => f.FilterView == FiltersView.HideAllTakeoffAnnotations);

        if (takeoffAnnotationFilter != null)
        {
            takeoffAnnotationFilter.Selected = filters.HideAllAnnotations;
        }

        FilterItemViewModel? takeoffFilter = TakeoffFilters.FirstOrDefault(f => f.FilterView == FiltersView.HideAllTakeoffs);

        if (takeoffFilter != null)
        {
            takeoffFilter.Selected = filters.HideAllTakeoffs;
        }

        // Saved ids are restored as they are, even if they no longer match a fetched template,
        // label or tag.
        TakeoffTemplateFilters.ReplaceAll(filters.SelectedTakeoffTemplates.Safe());
        TakeoffLabelFilters.ReplaceAll(filters.SelectedTakeoffLabels.Safe());
        TakeoffTagFilters.ReplaceAll(filters.SelectedTakeoffTags.Safe());
        // The lists raise their own change events, but the count is pushed only here.
        UpdateNbFilters();
    }
}
