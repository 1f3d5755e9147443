/*
 * Manages the deliveries section of a daily report. It wraps each delivery in an item view model,
 * offers From and Content suggestions gathered from the deliveries of every daily report in the
 * context, and persists items through the daily report service. Adding an item first saves every
 * existing item, then appends an unsaved item and selects it. An item with IsNew set is created
 * through the service and any other item is updated. After creation the item takes the returned
 * entity, which is also added to the report's Deliveries. Title shows the item count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;
using ITextSource = MvvmCross.Localization.IMvxLanguageBinder;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class DeliverySectionViewModel : SectionViewModel
{
	private readonly IDailyReportService _dailyReportService;
	private readonly IContextManager _contextManager;
	private readonly CompositeDisposable _subscriptions;

	public override string Title
	{
		get { return string.Format(TextSource.GetText("delivery_section_title"), Items.Count); }
	}

	public ICommand SelectItemCommand { get; private set; }

	public DeliverySectionViewModel(
		IDailyReportService dailyReportService,
		IContextManager contextManager,
		DailyReportViewModel dailyReport,
		ICommand selectItemCommand,
		CompositeDisposable subscriptions,
		IDeviceInfo deviceInfo,
		IAsyncToast asyncToast,
		ITextSource languageBinder
	) : base(DailyReportSection.Deliveries, dailyReport, deviceInfo, asyncToast, languageBinder)
	{
		_dailyReportService = dailyReportService;
		_contextManager = contextManager;
		_subscriptions = subscriptions;
		SelectItemCommand = selectItemCommand;

		// Title depends on Items.Count, so every add, remove or reset of Items raises Title again.
		Observable.FromEventPattern<
				System.Collections.Specialized.NotifyCollectionChangedEventHandler,
				System.Collections.Specialized.NotifyCollectionChangedEventArgs
			>(
				handler => Items.CollectionChanged += handler,
				handler => Items.CollectionChanged -= handler
			)
			.Subscribe(_ => RaisePropertyChanged(nameof(Title)))
			.DisposeWith(_subscriptions);
	}

	public override Task Initialize()
	{
		// Appends to Items without clearing them first.
		Items.AddRange(GetItemViewModels(DailyReport.Deliveries));
		return Task.CompletedTask;
	}

	protected override void InitCommands()
	{
		AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
		DeleteItemCommand = CommandFactory.CreateAsyncCommand<DeliveryItemViewModel>(DeleteItem);
	}

	private async Task AddItem()
	{
		// Pending edits of existing items are persisted before a blank item is added and selected.
		await SaveAll();
		var item = GetItemViewModel(new DeliveryViewModel(new DailyReportDelivery()));
		item.IsNew = true;
		Items.Add(item);
		SelectItemCommand.ExecuteIfPossible(item);
	}

	public override async Task SaveAll()
	{
		// Items is copied first, so items added or removed while a save is awaited don't disturb
		// the loop. Saves run one at a time in list order.
		var items = Items.ToArray();
		foreach (var item in items)
		{
			await SaveItem(item as DeliveryItemViewModel);
		}
	}

	private async Task SaveItem(DeliveryItemViewModel item)
	{
		// The selected suggestion texts become the entity values. With no selection the field is
		// set to null, and this happens before the change check.
		item.Entity.From = item.FromDataContext.SelectedSuggestion?.Text;
		item.Entity.Content = item.ContentDataContext.SelectedSuggestion?.Text;

		if (!item.Entity.HasChanges)
		{
			return;
		}

		// Only changed items get this far, so an unchanged item with an empty From keeps it empty.
		if (string.IsNullOrEmpty(item.Entity.From))
		{
			item.Entity.From = TextSource.GetText("delivery_title_default");
		}

		if (item.IsNew)
		{
			await CreateItem(item);

			ShowSavedToast().FireAndForget();
		}
		else
		{
			if (item.Entity.HasChanges)
			{
				ShowSavedToast().FireAndForget();
			}

			// The toast was started without being awaited, so it appears before this update
			// completes.
			await _dailyReportService.UpdateDelivery(item.Entity.ToDailyReportDelivery(), null);
		}

		// The report's deliveries are re-sorted after each item that was saved, but not for
		// unchanged items that returned early.
		DailyReport.SortDeliveries();
	}

	private async Task CreateItem(DeliveryItemViewModel item)
	{
		// A null Time is passed as null; any other value is converted to a nullable
		// DateTimeOffset.
		var delivery = await _dailyReportService.CreateDelivery(
			DailyReport.ProjectId,
			DailyReport.Id,
			item.Entity.From,
			item.Entity.Time == null ? null : (DateTimeOffset?)item.Entity.Time,
			item.Entity.TrackingNumber,
			item.Entity.Content,
			item.Entity.Notes);

		// The item switches to the entity returned by the service and clears IsNew, so the next
		// save of this item updates it instead of creating it again.
		var vm = new DeliveryViewModel(delivery);
		DailyReport.Deliveries.Add(vm);

		item.IsNew = false;
		item.Entity = vm;
	}

	private async Task DeleteItem(DeliveryItemViewModel item)
	{
		// The item leaves the list first. Only items that were already created call the service
		// and leave the report's Deliveries, because a new item exists nowhere else.
		Items.Remove(item);

		if (!item.IsNew)
		{
			var delivery = item.Entity.ToDailyReportDelivery();
			await _dailyReportService.DeleteDelivery(delivery);
			DailyReport.Deliveries.Remove(item.Entity);
		}

		// Selects the first remaining item, or passes null when the list is now empty.
		SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
	}

	private DeliveryItemViewModel GetItemViewModel(
		DeliveryViewModel deliveryViewModel,
		NewItemFromSuggestionViewModel[] fromSuggestions = null,
		NewItemFromSuggestionViewModel[] contentSuggestions = null
	)
	{
		var item = new DeliveryItemViewModel(deliveryViewModel, _subscriptions, DailyReport.DateReport)
		{
			DefaultTitle = TextSource.GetText("delivery_title_default")
		};

		// Each item's add and delete commands forward to the section's commands, so every item
		// shares the same add and delete handling.
		item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible(null));
		item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));

		// Callers that build many items pass precomputed suggestion arrays; a single new item
		// computes its own.
		item.FromDataContext.Suggestions.AddRange(fromSuggestions ?? GetFromSuggestions());
		item.ContentDataContext.Suggestions.AddRange(contentSuggestions ?? GetContentSuggestions());

		item.ClearTimeCommand = CommandFactory.CreateCommand(() => item.Entity.Time = null);
		item.ClearTrackingNumberCommand = CommandFactory.CreateCommand(() => item.Entity.TrackingNumber = null);

		if (!string.IsNullOrEmpty(item.Entity.From))
		{
			// Only an exact text match is selected. If no suggestion matches, SelectedSuggestion
			// becomes null and Title falls back to DefaultTitle.
			var delivery = item.FromDataContext.Suggestions.FirstOrDefault(s => s.Text == item.Entity.From);
			item.FromDataContext.SelectedSuggestion = delivery;
		}

		if (!string.IsNullOrEmpty(item.Entity.Content))
		{
			var delivery = item.ContentDataContext.Suggestions.FirstOrDefault(s => s.Text == item.Entity.Content);
			item.ContentDataContext.SelectedSuggestion = delivery;
		}

		return item;
	}

	private DeliveryItemViewModel[] GetItemViewModels(IEnumerable<DeliveryViewModel> delivery)
	{
		// Suggestions are gathered once for the whole list instead of once per delivery.
		var from = GetFromSuggestions();
		var content = GetContentSuggestions();
		return delivery.Select(o => GetItemViewModel(o, from, content)).ToArray();
	}

	private NewItemFromSuggestionViewModel[] GetFromSuggestions()
	{
		// Takes the From of every delivery in every daily report known to the context manager,
		// passes the values through Trim, removes duplicates and gives each one a new Guid, so ids
		// differ between calls.
		return _contextManager.DailyReports.List()
			.SelectMany(dr => dr.Deliveries)
			.Select(w => w.From)
			.Trim()
			.Distinct()
			.Select(a => new NewItemFromSuggestionViewModel { Id = Guid.NewGuid(), Text = a })
			.ToArray();
	}

	private NewItemFromSuggestionViewModel[] GetContentSuggestions()
	{
		// Works like GetFromSuggestions, using each delivery's Content.
		return _contextManager.DailyReports.List()
			.SelectMany(dr => dr.Deliveries)
			.Select(w => w.Content)
			.Trim()
			.Distinct()
			.Select(a => new NewItemFromSuggestionViewModel { Id = Guid.NewGuid(), Text = a })
			.ToArray();
	}
}
