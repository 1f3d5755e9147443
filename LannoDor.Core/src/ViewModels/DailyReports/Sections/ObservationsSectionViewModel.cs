/*
 * Runs the observations section of a daily report. The report's observations become
 * ObservationsItemViewModel entries in Items, and adding, saving and deleting go through
 * IDailyReportService. Adding saves all current items, then appends and selects a blank IsNew
 * item. A save that finds changes either creates the observation, appending it to the report's
 * Observations collection, or updates it. After that save it publishes a
 * CommentReadModeUpdateMessage through the messenger. Title suggestions are gathered from the
 * observation titles of all listed daily reports.
 */
using Diacritics.Extensions;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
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

public class ObservationsSectionViewModel : SectionViewModel
{
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;
    private readonly CompositeDisposable _subscriptions;
    private readonly IMvxMessenger _messenger;

    /// <summary>
    /// Shows the item count through the localized format text; with two items the count placed in
    /// the text is 2.
    /// </summary>
    public override string Title => string.Format(TextSource.GetText("observations_section_title"), Items.Count);

    public ICommand SelectItemCommand { get; private set; }

    public ObservationsSectionViewModel(IDailyReportService dailyReportService, IContextManager contextManager, DailyReportViewModel dailyReport,
        ICommand selectItemCommand, CompositeDisposable subscriptions, IMvxMessenger messenger,
        IDeviceInfo deviceInfo, IAsyncToast asyncToast, IMvxLanguageBinder languageBinder)
        : base(DailyReportSection.Observations, dailyReport, deviceInfo, asyncToast, languageBinder)
    {
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
        _subscriptions = subscriptions;
        _messenger = messenger;
        SelectItemCommand = selectItemCommand;

        // Keeps Title in step with Items; the shared CompositeDisposable passed in decides how
        // long this stays active.
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => Items.CollectionChanged += h,
                h => Items.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(Title)))
            .DisposeWith(_subscriptions);
    }

    public override Task Initialize()
    {
        Items.AddRange(GetItemViewModels(DailyReport.Observations));
        return Task.CompletedTask;
    }

    protected override void InitCommands()
    {
        AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
        DeleteItemCommand = CommandFactory.CreateAsyncCommand<ObservationsItemViewModel>(DeleteItem);
    }

    private async Task AddItem()
    {
        // Saves every current item first, so pending edits are stored before a new item takes the
        // selection.
        await SaveAll();
        var item = GetItemViewModel(new ObservationViewModel(new DailyReportObservation()));
        // Marks the item so its first save creates the observation and a delete needs no service
        // call.
        item.IsNew = true;
        Items.Add(item);

        SelectItemCommand.ExecuteIfPossible(item);
    }

    public override async Task SaveAll()
    {
        // Loops over a copy of Items, so the list may change while each save is awaited.
        foreach (var item in Items.ToArray())
            await SaveItem(item as ObservationsItemViewModel);
    }

    private async Task SaveItem(ObservationsItemViewModel item)
    {
        // Without a picked suggestion the entity title becomes null here, and the default text
        // fills it once changes are found.
        item.Entity.Title = item.TitleDataContext.SelectedSuggestion?.Text;

        // Returning here also skips the message below, so it is only published after an actual
        // save.
        if (!item.Entity.HasChanges)
            return;

        if (string.IsNullOrEmpty(item.Entity.Title))
            item.Entity.Title = TextSource.GetText("observations_title_default");

        if (item.IsNew)
        {
            await CreateItem(item);
            ShowSavedToast().FireAndForget();
        }
        else
        {
            if (item.Entity.HasChanges)
                ShowSavedToast().FireAndForget();
            await _dailyReportService.UpdateObservation(item.Entity.ToDailyReportObservation(), null);
        }

        // Published after both the create and the update path, once the service call has finished.
        _messenger.Publish(new CommentReadModeUpdateMessage(this));
    }

    /// <summary>
    /// The service's returned observation becomes the item's entity, and replacing Entity also
    /// refreshes the item's Title.
    /// </summary>
    private async Task CreateItem(ObservationsItemViewModel item)
    {
        var observation = await _dailyReportService.CreateObservation(DailyReport.ProjectId, DailyReport.Id,
            item.Entity.Title, item.Entity.Notes);
        var vm = new ObservationViewModel(observation);
        DailyReport.Observations.Add(vm);

        item.IsNew = false;
        item.Entity = vm;
    }

    private async Task DeleteItem(ObservationsItemViewModel item)
    {
        // The list drops the item before the awaited service delete; unsaved items stop here.
        Items.Remove(item);

        if (!item.IsNew)
        {
            var observation = item.Entity.ToDailyReportObservation();
            await _dailyReportService.DeleteObservation(observation);

            DailyReport.Observations.Remove(item.Entity);
        }

        // Moves selection to the first remaining item, or to null when no items are left.
        SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
    }

    private ObservationsItemViewModel GetItemViewModel(ObservationViewModel observation,
        NewItemFromSuggestionViewModel[] activitySuggestions = null)
    {
        var item = new ObservationsItemViewModel(observation, _subscriptions)
        {
            DefaultTitle = TextSource.GetText("observations_title_default")
        };

        item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible());
        item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));

        // Takes the suggestions shared by a bulk load, or queries every report when building a
        // single item.
        item.TitleDataContext.Suggestions.AddRange(activitySuggestions ?? GetTitleSuggestions());
        // Preselects the suggestion whose text equals the stored title exactly; with no match the
        // selection is set to null and DefaultTitle is shown.
        if (!string.IsNullOrEmpty(item.Entity.Title))
        {
            var selectedItem = item.TitleDataContext.Suggestions
                .FirstOrDefault(s => s.Text == item.Entity.Title);
            item.TitleDataContext.SelectedSuggestion = selectedItem;
        }

        return item;
    }

    private ObservationsItemViewModel[] GetItemViewModels(IEnumerable<ObservationViewModel> observations)
    {
        // One suggestion array is computed and reused by all items built here.
        var activitySuggestions = GetTitleSuggestions();
        return observations.Select(o => GetItemViewModel(o, activitySuggestions))
            .ToArray();
    }

    private NewItemFromSuggestionViewModel[] GetTitleSuggestions()
    {
        // Distinct compares titles exactly before Trim runs, and each suggestion gets a new Guid
        // on every call.
        return _contextManager.DailyReports.List().SelectMany(dr => dr.Observations)
            .Select(w => w.Title)
            .Distinct()
            .Trim()
            .Select(a => new NewItemFromSuggestionViewModel
            {
                Id = Guid.NewGuid(),
                Text = a
            }).ToArray();
    }
}
