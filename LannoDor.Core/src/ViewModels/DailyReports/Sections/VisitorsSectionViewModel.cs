/*
 * Section view model that lists the visitor items of a daily report and persists them through the
 * daily report service. Initialize builds one item per existing visitor, and any change to Items
 * re-raises Title, which shows the item count. Saving is driven by SaveAll, which AddItem also
 * calls before adding a blank item. For each item, its tag names decide the outcome: nothing is
 * saved, one visitor is created or updated, or extra visitors are created for each additional name
 * and added as separate items. Name suggestions come from visitor names across every daily report
 * held by the context manager.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Localization;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class VisitorsSectionViewModel : SectionViewModel
{
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;
    private readonly CompositeDisposable _subscriptions;

    /// <summary>
    /// The localized format receives Items.Count; a missing text becomes an empty format.
    /// </summary>
    public override string Title =>
        string.Format(TextSource.GetText("visitors_section_title") ?? string.Empty, Items.Count);

    public ICommand SelectItemCommand { get; private set; }

    public VisitorsSectionViewModel(
        IDailyReportService dailyReportService,
        IContextManager contextManager,
        DailyReportViewModel dailyReport,
        ICommand selectItemCommand,
        CompositeDisposable subscriptions,
        IDeviceInfo deviceInfo,
        IAsyncToast asyncToast,
        IMvxLanguageBinder languageBinder)
        : base(DailyReportSection.Visitors, dailyReport, deviceInfo, asyncToast, languageBinder)
    {
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
        _subscriptions = subscriptions;
        SelectItemCommand = selectItemCommand;

        // Title depends on the item count, so any add or remove must re-raise it.
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            h => Items.CollectionChanged += h,
            h => Items.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(Title)))
            .DisposeWith(_subscriptions);
    }

    public override async Task Initialize()
    {
        Items.AddRange(GetItemViewModels(DailyReport.Visitors));
    }

    protected override void InitCommands()
    {
        AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
        DeleteItemCommand = CommandFactory.CreateAsyncCommand<VisitorItemViewModel>(DeleteItem);
    }

    /// <summary>
    /// Saving first persists pending edits on existing items before a blank, unsaved item is
    /// appended and selected.
    /// </summary>
    private async Task AddItem()
    {
        await SaveAll();
        var item = GetItemViewModel(new(new()));
        item.IsNew = true;
        Items.Add(item);
        SelectItemCommand.ExecuteIfPossible(item);
    }

    public override async Task SaveAll()
    {
        // ToArray takes a snapshot because SaveItem can append to Items through UpdateViewModels,
        // and changing an ObservableCollection while enumerating it would throw.
        foreach (var item in Items.ToArray())
        {
            await SaveItem(item as VisitorItemViewModel);
        }
    }

    private async Task SaveItem(VisitorItemViewModel item)
    {
        string[] names = [.. item.VisitorsDataContext.Tags.Select(t => t.Text)];

        // A new item the user never touched is skipped; any other item without names is saved
        // under the default title.
        if (names.None())
        {
            // If it's a new item with no changes, we can just return
            if (item.IsNew && !item.Entity.HasChanges)
            {
                return;
            }

            // Otherwise we need to set a default name
            names = [item.DefaultTitle];
        }

        List<VisitorViewModel> vmsToAdd = [];

        // New items create every name. Existing items rename their visitor to the first name and
        // create the rest.
        if (item.IsNew)
        {
            vmsToAdd.AddRange(await CreateNewItems(names, item));
        }
        else
        {
            vmsToAdd.AddRange(await CreateOrUpdateItems(names, item));
        }

        // Example: tags "A, B, C" leave this item with a single tag holding its own entity name,
        // while B and C become separate items.
        if (names.Length > 1)
        {
            // Keep only the item's own name as its tag
            item.VisitorsDataContext.Tags.ReplaceAll(new ResourceViewModel[]
            {
                new ()
                {
                    Id = Guid.NewGuid(),
                    Text = item.Entity.Name
                }
            });
        }

        UpdateViewModels([.. vmsToAdd]);
        // Visitors are re-sorted after every save so the report's order reflects any new or
        // changed entries.
        DailyReport.SortVisitors();
    }

    /// <summary>
    /// The first created visitor becomes this item's entity and is added to the report; the others
    /// are returned for new items. If the service returns nothing, the item stays new and
    /// unchanged.
    /// </summary>
    private async Task<VisitorViewModel[]> CreateNewItems(string[] names, VisitorItemViewModel item)
    {
        var vms = await CreateVisitors(names, item);

        if (vms.None())
        {
            return [];
        }

        var firstVisitor = vms.First();

        ShowSavedToast().FireAndForget();
        DailyReport.Visitors.Add(firstVisitor);
        item.IsNew = false;
        item.Entity = firstVisitor;

        return [.. vms.Skip(1)];
    }

    private async Task<VisitorViewModel[]> CreateOrUpdateItems(string[] names, VisitorItemViewModel item)
    {
        // The update call is made only when the rename or other edits left the entity with
        // changes.
        item.Entity.Name = names.First();

        if (item.Entity.HasChanges)
        {
            ShowSavedToast().FireAndForget();
            await _dailyReportService.UpdateVisitor(item.Entity.ToDailyReportVisitor());
        }

        names = names.Skip(1).ToArray();

        return names.Any() ? await CreateVisitors(names, item) : [];
    }

    /// <summary>
    /// All visitors created here share the item's arrival, departure and notes.
    /// </summary>
    private async Task<VisitorViewModel[]> CreateVisitors(string[] names, VisitorItemViewModel item)
    {
        var visitors = await _dailyReportService.CreateVisitors(
            DailyReport.ProjectId,
            DailyReport.Id,
            names,
            item.Entity.Arrival,
            item.Entity.Departure,
            item.Entity.Notes);

        return visitors
            .Select(w => new VisitorViewModel(w))
            .ToArray();
    }

    /// <summary>
    /// Newly created visitors go into the report and get their own items, and the first of them is
    /// selected.
    /// </summary>
    private void UpdateViewModels(VisitorViewModel[] visitors)
    {
        if (visitors.None())
        {
            return;
        }

        DailyReport.Visitors.AddRange(visitors);
        var itemViewModels = GetItemViewModels(visitors);
        Items.AddRange(itemViewModels);
        SelectItemCommand.ExecuteIfPossible(itemViewModels.FirstOrDefault());
    }

    /// <summary>
    /// The item leaves the list at once. Only already persisted visitors are deleted through the
    /// service and removed from the report, and afterwards the first remaining item, or null for an
    /// empty list, is selected.
    /// </summary>
    private async Task DeleteItem(VisitorItemViewModel item)
    {
        Items.Remove(item);

        if (!item.IsNew)
        {
            var visitor = item.Entity.ToDailyReportVisitor();
            await _dailyReportService.DeleteVisitor(visitor);
            DailyReport.Visitors.Remove(item.Entity);
        }

        SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
    }

    /// <summary>
    /// Item commands route back to the section's commands. The item gets a tag only when its entity
    /// name matches a suggestion exactly; otherwise its title falls back to the default.
    /// </summary>
    private VisitorItemViewModel GetItemViewModel(VisitorViewModel visitor, NewTagSuggestionViewModel[]? visitorSuggestions = null)
    {
        var item = new VisitorItemViewModel(visitor, _subscriptions, DailyReport.DateReport)
        {
            DefaultTitle = TextSource.GetText("visitors_resource_name_default")
        };

        item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible());
        item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));
        item.VisitorsDataContext.Suggestions.AddRange(visitorSuggestions ?? GetVisitorSuggestions());
        // Clearing to null still passes through the clamp chain, which skips null values and only
        // re-raises the bounds.
        item.ClearArrivalCommand = CommandFactory.CreateCommand(() => item.Entity.Arrival = null);
        item.ClearDepartureCommand = CommandFactory.CreateCommand(() => item.Entity.Departure = null);

        if (!string.IsNullOrEmpty(item.Entity.Name))
        {
            var suggestion = item.VisitorsDataContext.Suggestions.FirstOrDefault(s => s.Text == item.Entity.Name);

            if (suggestion != null)
            {
                item.VisitorsDataContext.Tags.Add(new ResourceViewModel
                {
                    Id = suggestion.Id,
                    Text = suggestion.Text
                });
            }
        }

        return item;
    }

    private VisitorItemViewModel[] GetItemViewModels(IEnumerable<VisitorViewModel> visitors)
    {
        var visitorSuggestions = GetVisitorSuggestions(); // getting them once to avoid multiple calls
        return visitors
            .Select(w => GetItemViewModel(w, visitorSuggestions))
            .ToArray();
    }

    /// <summary>
    /// Each call assigns fresh Guids, so suggestion ids differ between calls; tags copy the id of
    /// the suggestion they were matched to.
    /// </summary>
    private NewTagSuggestionViewModel[] GetVisitorSuggestions()
    {
        return _contextManager.DailyReports.List()
            .SelectMany(dr => dr.Visitors)
            .Select(v => v.Name)
            .Trim()
            .Distinct()
            .Select(name => new NewTagSuggestionViewModel
            {
                Id = Guid.NewGuid(),
                Text = name
            })
            .ToArray();
    }
}
