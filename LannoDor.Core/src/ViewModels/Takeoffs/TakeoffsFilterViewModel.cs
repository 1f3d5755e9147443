/*
 * Drives the takeoff part of a document filter panel. It loads a project's takeoff templates,
 * label names and tag names from the smart-path service, and it tracks which filter list is shown.
 * Toggling an item adds or removes its id in one of the id lists owned by the takeoff filter
 * service and persists them. Changes to those three lists are merged and throttled, and then the
 * annotation service reapplies document filters. Prepare must set ProjectId before Initialize
 * loads anything, and GoBack walks from value lists to name lists to the takeoff root.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Takeoffs;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Filters;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Takeoffs
{
    public class TakeoffsFilterViewModel : BaseViewModel
    {
        private readonly ITakeoffFilterService _takeoffFilterService;
        private readonly IAnnotationService _annotationService;
        private readonly ISmartPathService _smartPathService;

        private FiltersView _activeFiltersView = FiltersView.Issue;
        /// <summary>
        /// BehaviorSubject replays its latest value, so a subscriber from GetAndObserveActiveView
        /// gets the current view at once. Only the ActiveFiltersView setter pushes new values into
        /// it.
        /// </summary>
        private readonly ISubject<FiltersView> _activeViewSubject = new BehaviorSubject<FiltersView>(FiltersView.Annotation);
        private bool _isTakeoffSelectionActive;
        /// <summary>
        /// Group name of the label or tag whose values are listed. FilterTitle formats it into the
        /// header of both value views.
        /// </summary>
        private string _currentGroup;
        /// <summary>
        /// Lazily created backing fields for the TakeoffSelected and LabelSelected commands, built
        /// on first read by the ??= getters.
        /// </summary>
        private ICommand _takeoffSelectedCommand;
        private ICommand _labelSelectedCommand;

        public TakeoffsFilterViewModel(ITakeoffFilterService takeoffFilterService, IAnnotationService annotationService, ISmartPathService smartPathService)
        {
            _takeoffFilterService = takeoffFilterService;
            _annotationService = annotationService;
            _smartPathService = smartPathService;
            InitializeCommands();
        }

        /// <summary>
        /// Reads from the service on every get. Bindings pick up the loaded rows when
        /// InitializeLists raises a change for this property.
        /// </summary>
        public ObservableList<FilterItemViewModel> TakeOffFilters => _takeoffFilterService.GetTakeoffFilters();

        /// <summary>
        /// The service owns these three id lists. This class mutates them in FilterSelected, reads
        /// them to preselect items, and watches their CollectionChanged events.
        /// </summary>
        public ObservableList<int> TakeoffTemplateFilters => _takeoffFilterService.TakeoffTemplateFilters;

        public ObservableList<int> TakeoffLabelFilters => _takeoffFilterService.TakeoffLabelFilters;

        public ObservableList<int> TakeoffTagFilters => _takeoffFilterService.TakeoffTagFilters;

        public Guid ProjectId { get; set; }

        public bool IsTakeoffSelectionActive
        {
            get => _isTakeoffSelectionActive;
            set => SetProperty(ref _isTakeoffSelectionActive, value);
        }

        /// <summary>
        /// Checks the views in a fixed order and falls back to the generic header. The value views
        /// format their localized text with _currentGroup, which is the group name last opened by
        /// NavigateToFilterList.
        /// </summary>
        public string FilterTitle
        {
            get
            {
                if (TakeoffTemplateSelectionActive)
                    return Localize("document_filter_takeoff_template");

                if (TakeoffLabelNamesSelectionActive)
                    return Localize("document_filter_takeoff_label_name");

                if (TakeoffLabelValuesSelectionActive)
                    return string.Format(Localize("document_filter_takeoff_label_value_header"), _currentGroup);

                if (TakeoffTagNamesSelectionActive)
                    return Localize("document_filter_takeoff_tag_name");

                if (TakeoffTagValuesSelectionActive)
                    return string.Format(Localize("document_filter_takeoff_tag_value_header"), _currentGroup);

                return Localize("document_filter_header");
            }
        }

        public FiltersView ActiveFiltersView
        {
            get => _activeFiltersView;
            set
            {
                // Acts only on a real change. Every flag below and the title are computed from
                // _activeFiltersView with no notifications of their own, so each must be raised
                // here or bindings go stale.
                if (SetProperty(ref _activeFiltersView, value))
                {
                    _activeViewSubject.OnNext(value);
                    RaisePropertyChanged(() => IsTakeoffSelectionActive);
                    RaisePropertyChanged(() => IsAnnotationSelectionActive);
                    RaisePropertyChanged(() => TakeoffTemplateSelectionActive);
                    RaisePropertyChanged(() => TakeoffTagNamesSelectionActive);
                    RaisePropertyChanged(() => TakeoffTagValuesSelectionActive);
                    RaisePropertyChanged(() => TakeoffLabelNamesSelectionActive);
                    RaisePropertyChanged(() => TakeoffLabelValuesSelectionActive);
                    RaisePropertyChanged(() => FilterTitle);
                }
            }
        }

        public IObservable<FiltersView> GetAndObserveActiveView() => _activeViewSubject;

        public bool IsAnnotationSelectionActive => ActiveFiltersView == FiltersView.Annotation;

        public bool TakeoffTemplateSelectionActive => ActiveFiltersView == FiltersView.TakeoffTemplates;

        public bool TakeoffLabelNamesSelectionActive => ActiveFiltersView == FiltersView.TakeoffLabelName;

        public bool TakeoffLabelValuesSelectionActive => ActiveFiltersView == FiltersView.TakeoffLabelValue;

        public bool TakeoffTagNamesSelectionActive => ActiveFiltersView == FiltersView.TakeoffTagName;

        public bool TakeoffTagValuesSelectionActive => ActiveFiltersView == FiltersView.TakeoffTagValue;

        public ICommand TakeoffTemplateSelectedCommand { get; private set; }

        public ICommand TakeoffLabelSelectedCommand { get; private set; }

        public ICommand TakeoffTagSelectedCommand { get; private set; }

        public ObservableList<SelectableTakeoffTemplateViewModel> TakeoffTemplates { get; } = new ObservableList<SelectableTakeoffTemplateViewModel>();

        public ObservableList<SelectableTakeoffLabelViewModel> TakeoffLabelNames { get; } = new ObservableList<SelectableTakeoffLabelViewModel>();

        public ObservableList<SelectableTakeoffLabelViewModel> TakeoffLabelValues { get; } = new ObservableList<SelectableTakeoffLabelViewModel>();

        public ObservableList<SelectableTakeoffLabelViewModel> TakeoffTagNames { get; } = new ObservableList<SelectableTakeoffLabelViewModel>();

        public ObservableList<SelectableTakeoffLabelViewModel> TakeoffTagValues { get; } = new ObservableList<SelectableTakeoffLabelViewModel>();

        /// <summary>
        /// Reads projectId from the navigation parameter through SafeToGuid. This must run before
        /// Initialize, because every load in InitializeLists queries by ProjectId.
        /// </summary>
        public override void Prepare(LegacyNavigationModel parameter)
        {
            ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
        }

        /// <summary>
        /// Each command only flips Selected on the tapped item. The filter lists then update
        /// through the selection-change subscriptions made in InitializeLists and the Load methods.
        /// </summary>
        private void InitializeCommands()
        {
            TakeoffTemplateSelectedCommand = CommandFactory.CreateCommand<SelectableTakeoffTemplateViewModel>(item => item.Selected = !item.Selected);
            TakeoffLabelSelectedCommand = CommandFactory.CreateCommand<SelectableTakeoffLabelViewModel>(item => item.Selected = !item.Selected);
            TakeoffTagSelectedCommand = CommandFactory.CreateCommand<SelectableTakeoffLabelViewModel>(item => item.Selected = !item.Selected);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Set to true before subscribing so the flag is on right away. Values from the
            // service's stream then overwrite it.
            IsTakeoffSelectionActive = true;
            this.Observe(_takeoffFilterService.GetAndObserveTakeoffFiltersIsActive(), isTakeoffSelectionActive => IsTakeoffSelectionActive = isTakeoffSelectionActive);

            // Any add or remove in the three id lists emits a Unit. Throttle waits for 300 ms of
            // quiet, so toggling five templates in quick succession reapplies document filters
            // once, after the last toggle.
            var collectionsChanged = ObserveTakeoffTemplatesChanged()
                .Merge(ObserveTakeoffLabelsChanged())
                .Merge(ObserveTakeoffTagsChanged())
                .Throttle(TimeSpan.FromMilliseconds(300));

            this.SubscribeWithPersistence(collectionsChanged, _ => _annotationService.SetDocumentFilters(true));

            // Runs after the subscriptions exist, so any id changes made while loading also reach
            // the throttled stream.
            await InitializeLists();
        }

        private async Task InitializeLists()
        {
            // The id lists must be ready before items are built, because each item's initial
            // Selected comes from Contains on those lists.
            await _takeoffFilterService.SetupFiltersIfNeeded(ProjectId);

            var templates = await _smartPathService.GetProjectTakeoffTemplates(ProjectId);
            // Sorts by name ignoring case, so "beam" comes before "Column". A template starts
            // selected when its Id is already in TakeoffTemplateFilters.
            TakeoffTemplates.ReplaceAll(templates
                .OrderBy(c => c.Name, StringComparer.InvariantCultureIgnoreCase)
                .Select(c => new SelectableTakeoffTemplateViewModel(c, TakeoffTemplateFilters.Contains(c.Id))));

            // Merges the selection-change streams of the items just created. Each change syncs the
            // template Id into TakeoffTemplateFilters and persists it.
            this.SubscribeWithPersistence(
                TakeoffTemplates.Select(c => c.NameSelectedChanged()).Merge(),
                async c => await FilterSelected(c, TakeoffTemplateFilters, item => item.TakeoffName.Id));

            var labelNames = await _smartPathService.GetProjectTakeoffLabelNames(ProjectId);
            // Label names are sorted by group name ignoring case, and each is preselected when its
            // LabelId is in TakeoffLabelFilters.
            TakeoffLabelNames.ReplaceAll(labelNames
                .OrderBy(c => c.LabelGroupName, StringComparer.InvariantCultureIgnoreCase)
                .Select(c => new SelectableTakeoffLabelViewModel(c, TakeoffLabelFilters.Contains(c.LabelId))));

            var tagNames = await _smartPathService.GetProjectTakeoffTagNames(ProjectId);
            // Tag names follow the same pattern but check TakeoffTagFilters.
            TakeoffTagNames.ReplaceAll(tagNames
                .OrderBy(c => c.LabelGroupName, StringComparer.InvariantCultureIgnoreCase)
                .Select(c => new SelectableTakeoffLabelViewModel(c, TakeoffTagFilters.Contains(c.LabelId))));

            // Tells bindings to re-read TakeOffFilters now that the service has set up its
            // filters.
            await RaisePropertyChanged(() => TakeOffFilters);
        }

        /// <summary>
        /// Returns false when it moved back inside the panel and true when the caller should leave.
        /// For example, TakeoffTagValue goes to TakeoffTagName, then to Takeoffs, and the next call
        /// returns true. Leaving a top-level list also clears TakeoffFiltersActive.
        /// </summary>
        public bool GoBack()
        {
            if (ActiveFiltersView is FiltersView.TakeoffTemplates or FiltersView.TakeoffLabelName or FiltersView.TakeoffTagName)
            {
                _takeoffFilterService.TakeoffFiltersActive = false;
                ActiveFiltersView = FiltersView.Takeoffs;
                return false;
            }

            if (ActiveFiltersView == FiltersView.TakeoffLabelValue)
            {
                ActiveFiltersView = FiltersView.TakeoffLabelName;
                return false;
            }

            if (ActiveFiltersView == FiltersView.TakeoffTagValue)
            {
                ActiveFiltersView = FiltersView.TakeoffTagName;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disabled rows are ignored. A switch row toggles its own Selected, recounts, reapplies
        /// document filters and persists before navigating. NavigateToFilterList still runs for
        /// switches but leaves TakeoffFiltersActive untouched for them.
        /// </summary>
        public ICommand TakeoffSelected => _takeoffSelectedCommand ??= new MvxAsyncCommand<FilterItemViewModel>(async vm =>
        {
            if (vm is FilterItemViewModel filterVm)
            {
                if (!filterVm.Enabled)
                    return;

                if (filterVm.IsSwitch)
                {
                    vm.Selected = !vm.Selected;
                    _takeoffFilterService.UpdateNbFilters();
                    _annotationService.SetDocumentFilters(true);
                    await _takeoffFilterService.PersistFilters();
                }

                NavigateToFilterList(filterVm);
            }
        });

        /// <summary>
        /// Opens the value list for the tapped label or tag name. Disabled rows are ignored.
        /// </summary>
        public ICommand LabelSelected => _labelSelectedCommand ??= new MvxAsyncCommand<SelectableTakeoffLabelViewModel>(async vm =>
        {
            if (vm is SelectableTakeoffLabelViewModel labelVm)
            {
                if (!labelVm.Enabled)
                    return;

                await NavigateToFilterList(labelVm);
            }
        });

        /// <summary>
        /// Deselects the rows, templates and value items, then resets the service's filter state
        /// and persists the result.
        /// </summary>
        public async Task ClearAllFilters()
        {
            TakeOffFilters.Do(f => f.Selected = false);
            TakeoffTemplates.Do(f => f.Selected = false);
            TakeoffLabelValues.Do(f => f.Selected = false);
            TakeoffTagValues.Do(f => f.Selected = false);

            _takeoffFilterService.ResetFilters();
            await _takeoffFilterService.PersistFilters();
        }

        /// <summary>
        /// FilterView values outside the five cases below leave the active view unchanged.
        /// </summary>
        private void NavigateToFilterList(FilterItemViewModel filter)
        {
            IsTakeoffSelectionActive = true;

            // Only non-switch rows open a sub-list, so only they mark takeoff filters as active.
            if (!filter.IsSwitch)
                _takeoffFilterService.TakeoffFiltersActive = true;

            switch (filter.FilterView)
            {
                case FiltersView.TakeoffTemplates:
                    ActiveFiltersView = FiltersView.TakeoffTemplates;
                    break;
                case FiltersView.TakeoffLabelName:
                    ActiveFiltersView = FiltersView.TakeoffLabelName;
                    break;
                case FiltersView.TakeoffLabelValue:
                    ActiveFiltersView = FiltersView.TakeoffLabelValue;
                    break;
                case FiltersView.TakeoffTagName:
                    ActiveFiltersView = FiltersView.TakeoffTagName;
                    break;
                case FiltersView.TakeoffTagValue:
                    ActiveFiltersView = FiltersView.TakeoffTagValue;
                    break;
            }
        }

        private async Task NavigateToFilterList(SelectableTakeoffLabelViewModel filter)
        {
            IsTakeoffSelectionActive = true;
            // Set before switching views, because the ActiveFiltersView setter raises FilterTitle,
            // which formats with this group name.
            _currentGroup = filter.Label.LabelGroupName;

            // Type 0 opens label values and type 1 opens tag values. Any other type only records
            // the group name. The view switches before the values load, so the list fills in after
            // the header changes.
            switch (filter.Label.LabelGroupType)
            {
                case 0:
                    ActiveFiltersView = FiltersView.TakeoffLabelValue;
                    await LoadLabelValuesForSelectedField(filter);
                    break;
                case 1:
                    ActiveFiltersView = FiltersView.TakeoffTagValue;
                    await LoadTagValuesForSelectedField(filter);
                    break;
            }
        }

        /// <summary>
        /// Syncs one item's Selected state into a filter id list, using the compiled selector to
        /// get the key. For template Id 12: selected and absent adds 12, deselected and present
        /// removes it, and any other case leaves the list alone, so the list never holds
        /// duplicates.
        /// </summary>
        private async Task FilterSelected<T, T2>(T item, IList<T2> filters, Expression<Func<T, T2>> selector)
            where T : SelectableItemViewModel
        {
            var key = selector.Compile()(item);
            var isInFilters = filters.Contains(key);

            if (item.Selected && !isInFilters)
                filters.Add(key);
            else if (!item.Selected && isInFilters)
                filters.Remove(key);

            // Persists and recounts on every call, even when the list did not change.
            await _takeoffFilterService.PersistFilters();
            _takeoffFilterService.UpdateNbFilters();
        }

        /// <summary>
        /// Wraps the list's CollectionChanged event as an observable. The handler is attached on
        /// subscribe and detached on dispose, and the event data is reduced to Unit. The label and
        /// tag versions below work the same way.
        /// </summary>
        private IObservable<Unit> ObserveTakeoffTemplatesChanged()
        {
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => TakeoffTemplateFilters.CollectionChanged += h,
                    h => TakeoffTemplateFilters.CollectionChanged -= h)
                .SelectUnit();
        }

        private IObservable<Unit> ObserveTakeoffLabelsChanged()
        {
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => TakeoffLabelFilters.CollectionChanged += h,
                    h => TakeoffLabelFilters.CollectionChanged -= h)
                .SelectUnit();
        }

        private IObservable<Unit> ObserveTakeoffTagsChanged()
        {
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => TakeoffTagFilters.CollectionChanged += h,
                    h => TakeoffTagFilters.CollectionChanged -= h)
                .SelectUnit();
        }

        /// <summary>
        /// Fetches the labels of the chosen group, sorts them by label name ignoring case,
        /// preselects them by LabelId and replaces TakeoffLabelValues. A new merged subscription is
        /// made over the fresh items each time a group is opened.
        /// </summary>
        private async Task LoadLabelValuesForSelectedField(SelectableTakeoffLabelViewModel filter)
        {
            var labels = await _smartPathService.GetProjectTakeoffLabelsForGroup(ProjectId, filter.Label.LabelGroupId);
            var values = labels
                .OrderBy(p => p.LabelName, StringComparer.InvariantCultureIgnoreCase)
                .Select(p => new SelectableTakeoffLabelViewModel(p, TakeoffLabelFilters.Contains(p.LabelId)));

            TakeoffLabelValues.ReplaceAll(values);

            this.SubscribeWithPersistence(
                TakeoffLabelValues.Select(p => p.LabelSelectedChanged()).Merge(),
                async p => await FilterSelected(p, TakeoffLabelFilters, item => item.Label.LabelId));
        }

        /// <summary>
        /// Follows the same flow as LoadLabelValuesForSelectedField, but uses the tag group and
        /// TakeoffTagFilters.
        /// </summary>
        private async Task LoadTagValuesForSelectedField(SelectableTakeoffLabelViewModel filter)
        {
            var tags = await _smartPathService.GetProjectTakeoffTagsForGroup(ProjectId, filter.Label.LabelGroupId);
            var values = tags
                .OrderBy(p => p.LabelName, StringComparer.InvariantCultureIgnoreCase)
                .Select(p => new SelectableTakeoffLabelViewModel(p, TakeoffTagFilters.Contains(p.LabelId)));

            TakeoffTagValues.ReplaceAll(values);

            this.SubscribeWithPersistence(
                TakeoffTagValues.Select(p => p.LabelSelectedChanged()).Merge(),
                async p => await FilterSelected(p, TakeoffTagFilters, item => item.Label.LabelId));
        }
    }
}
