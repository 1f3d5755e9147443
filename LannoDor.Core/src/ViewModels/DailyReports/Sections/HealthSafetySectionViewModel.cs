/*
 * Manages the health-and-safety section of a daily report. Each of the report's health-safety
 * records is wrapped in an item view model and kept in the inherited Items list. Records are
 * created, updated or deleted through IDailyReportService. Initialize fills Items from the report,
 * and AddItem first saves every existing item, then appends a blank item flagged IsNew and selects
 * it. A save copies each item's picked title suggestion into its entity, then either creates the
 * record, appending it to the report's own HealthSafety collection, or updates it. Title
 * suggestions come from the health-safety titles of every daily report the context manager lists.
 */
using Diacritics.Extensions;
using MvvmCross.Localization;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;
using System.Collections;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class HealthSafetySectionViewModel : SectionViewModel
{
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;
    private readonly CompositeDisposable _subscriptions;

    /// <summary>
    /// Formats the localized text with Items.Count, so three items give the count 3; the
    /// constructor's subscription re-raises this property whenever Items changes.
    /// </summary>
    public override string Title => string.Format(TextSource.GetText("health_safety_section_title"), Items.Count);

    public ICommand SelectItemCommand { get; private set; }

    public HealthSafetySectionViewModel(IDailyReportService dailyReportService, IContextManager contextManager,
        DailyReportViewModel dailyReport, ICommand selectItemCommand, CompositeDisposable subscriptions,
        IDeviceInfo deviceInfo, IAsyncToast asyncToast, IMvxLanguageBinder languageBinder)
        : base(DailyReportSection.HealthSafety, dailyReport, deviceInfo, asyncToast, languageBinder)
    {
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
        _subscriptions = subscriptions;
        SelectItemCommand = selectItemCommand;

        // The subscription's lifetime belongs to the CompositeDisposable passed in, so disposing
        // it stops the Title updates.
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => Items.CollectionChanged += h,
                h => Items.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(Title)))
            .DisposeWith(_subscriptions);
    }

    public override Task Initialize()
    {
        Items.AddRange(GetItemViewModels(DailyReport.HealthSafety));
        return Task.CompletedTask;
    }

    protected override void InitCommands()
    {
        AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
        DeleteItemCommand = CommandFactory.CreateAsyncCommand<HealthSafetyItemViewModel>(DeleteItem);
    }

    private async Task AddItem()
    {
        // Persists edits on every existing item before the blank one appears, so changes to the
        // previously selected item are kept.
        await SaveAll();
        var item = GetItemViewModel(new HealthSafetyViewModel(new DailyReportHealthSafety()));
        // IsNew makes the next save create the record instead of updating it, and lets a delete
        // skip the service call.
        item.IsNew = true;
        Items.Add(item);
        SelectItemCommand.ExecuteIfPossible(item);
    }

    public override async Task SaveAll()
    {
        // Iterates a snapshot so changes to Items during the awaited saves do not disturb the
        // loop; items are saved one after another.
        foreach (var item in Items.ToArray())
            await SaveItem(item as HealthSafetyItemViewModel);
    }

    private async Task SaveItem(HealthSafetyItemViewModel item)
    {
        // An item with no picked suggestion gets a null title here, which the default text
        // replaces below once changes are found.
        item.Entity.Title = item.TitleDataContext.SelectedSuggestion?.Text;

        // Unchanged items are skipped entirely, with no service call and no toast.
        if (!item.Entity.HasChanges)
            return;

        if (string.IsNullOrEmpty(item.Entity.Title))
            item.Entity.Title = TextSource.GetText("health_safety_title_default");

        if (item.IsNew)
        {
            await CreateItem(item);
            ShowSavedToast().FireAndForget();
        }
        else
        {
            if (item.Entity.HasChanges)
                ShowSavedToast().FireAndForget();
            await _dailyReportService.UpdateHealthSafety(item.Entity.ToDailyReportHealthSafety(), null);
        }
    }

    /// <summary>
    /// The record returned by the service replaces the item's entity, so later saves of this item
    /// take the update path with that record.
    /// </summary>
    private async Task CreateItem(HealthSafetyItemViewModel item)
    {
        var healthSafety = await _dailyReportService.CreateHealthSafety(DailyReport.ProjectId, DailyReport.Id,
            item.Entity.Title, item.Entity.Notes);
        var vm = new HealthSafetyViewModel(healthSafety);
        DailyReport.HealthSafety.Add(vm);

        item.IsNew = false;
        item.Entity = vm;
    }

    private async Task DeleteItem(HealthSafetyItemViewModel item)
    {
        // Removed from the list before the awaited delete; an item that was never saved needs
        // nothing more than this removal.
        Items.Remove(item);

        if (!item.IsNew)
        {
            var healthSafety = item.Entity.ToDailyReportHealthSafety();
            await _dailyReportService.DeleteHealthSafety(healthSafety);

            DailyReport.HealthSafety.Remove(item.Entity);
        }

        // Selects the first remaining item, or passes null when the list is now empty.
        SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
    }

    private HealthSafetyItemViewModel GetItemViewModel(HealthSafetyViewModel healthSafetyViewModel,
        NewItemFromSuggestionViewModel[] activitySuggestions = null)
    {
        var item = new HealthSafetyItemViewModel(healthSafetyViewModel, _subscriptions)
        {
            DefaultTitle = TextSource.GetText("health_safety_title_default")
        };

        item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible());
        item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));

        // Uses the shared array when one is given; otherwise all reports are queried for this
        // single item.
        item.TitleDataContext.Suggestions.AddRange(activitySuggestions ?? GetTitleSuggestions());
        // An existing title selects the suggestion with exactly equal text; if none matches,
        // SelectedSuggestion is set to null and the item shows DefaultTitle.
        if (!string.IsNullOrEmpty(item.Entity.Title))
        {
            var selectedItem = item.TitleDataContext.Suggestions
                .FirstOrDefault(s => s.Text == item.Entity.Title);
            item.TitleDataContext.SelectedSuggestion = selectedItem;
        }

        return item;
    }

    private HealthSafetyItemViewModel[] GetItemViewModels(
        IEnumerable<HealthSafetyViewModel> healthSafety)
    {
        // Built once and shared by every item, so loading many records queries the reports only
        // once.
        var activitySuggestions = GetTitleSuggestions();
        return healthSafety
            .Select(o => GetItemViewModel(o, activitySuggestions))
            .ToArray();
    }

    private NewItemFromSuggestionViewModel[] GetTitleSuggestions()
    {
        // Titles are deduplicated with exact, case-sensitive equality before Trim runs, and every
        // call creates fresh Guid ids, so suggestions from separate calls never share ids.
        return _contextManager.DailyReports.List()
            .SelectMany(dr => dr.HealthSafety)
            .Select(w => w.Title)
            .Distinct()
            .Trim()
            .Select(a => new NewItemFromSuggestionViewModel
            {
                Id = Guid.NewGuid(),
                Text = a
            })
            .ToArray();
    }
}
