/*
 * Manages the workforce section of a daily report. Initialize loads the project's workforce
 * resources and activities into two lists that the section caches, then wraps each existing
 * workforce record in an item view model. Those caches feed item suggestions and resolve selected
 * tags and activities by id. When an id is missing, a new project resource or activity is created
 * on the server and added to the cache. Saving an item that names several resources splits it: the
 * item keeps the first resource, and each other resource becomes a new record and a new item.
 * Initialize must finish before adding or saving, because both read the caches.
 */
using System.Collections.Specialized;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class WorkforceSectionViewModel : SectionViewModel
{
	private List<ProjectWorkforce> _projectWorkforces;
	private List<ProjectActivity> _projectActivities;

	private readonly IDailyReportService _dailyReportService;
	private readonly IContextManager _contextManager;
	private readonly CompositeDisposable _subscriptions;

	/// <summary>
	/// The count comes from Items. The subscription in the constructor raises a change for Title
	/// whenever Items changes, so the header count stays current.
	/// </summary>
	public override string Title => string.Format(TextSource.GetText("workforce_section_title"), Items.Count);

	public ICommand SelectItemCommand { get; private set; }

	public WorkforceSectionViewModel(IDailyReportService dailyReportService, IContextManager contextManager, DailyReportViewModel dailyReport, ICommand selectItemCommand,
		CompositeDisposable subscriptions, IDeviceInfo deviceInfo, IAsyncToast asyncToast, IMvxLanguageBinder languageBinder)
		: base(DailyReportSection.Workforce, dailyReport, deviceInfo, asyncToast, languageBinder)
	{
		_dailyReportService = dailyReportService;
		_contextManager = contextManager;
		_subscriptions = subscriptions;
		SelectItemCommand = selectItemCommand;

		// The subscription is disposed through the CompositeDisposable passed in by the caller,
		// which also owns the subscriptions of each item view model.
		Observable
			.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
				h => Items.CollectionChanged += h,
				h => Items.CollectionChanged -= h)
			.Subscribe(_ => RaisePropertyChanged(nameof(Title)))
			.DisposeWith(_subscriptions);
	}

	public override async Task Initialize()
	{
		// Both caches are filled before any item is built, because GetItemViewModels reads them
		// for suggestions and preselection.
		_projectWorkforces = (await _dailyReportService.GetProjectWorkforces(DailyReport.ProjectId)).Safe().ToList();
		_projectActivities = (await _dailyReportService.GetProjectActivities(DailyReport.ProjectId)).Safe().ToList();

		Items.AddRange(GetItemViewModels(DailyReport.Workforces));
	}

	protected override void InitCommands()
	{
		AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
		DeleteItemCommand = CommandFactory.CreateAsyncCommand<WorkforceItemViewModel>(DeleteItem);
	}

	/// <summary>
	/// Pending edits are saved before the blank item is added. The new item has Number 1, is
	/// flagged IsNew and is not sent to the server until a later save, then it is selected.
	/// </summary>
	private async Task AddItem()
	{
		await SaveAll();

		var workforce = new DailyReportWorkforce { Number = 1, };
		var item = GetItemViewModel(new WorkforceViewModel(workforce));
		item.IsNew = true;
		Items.Add(item);
		SelectItemCommand.ExecuteIfPossible(item);
	}

	public override async Task SaveAll()
	{
		// use a snapshot so concurrent modifications don't break the enumerator
		var items = Items.ToArray();
		foreach (var item in items)
		{
			// Items are saved one at a time, so the caches updated by one save are seen by the
			// next. Items that UpdateViewModels appends during the loop are not in the snapshot
			// and are not saved again in this pass.
			await SaveItem(item as WorkforceItemViewModel);
		}
	}

	private async Task SaveItem(WorkforceItemViewModel item)
	{
		// Get selected activity and workforce if any
		item.Entity.ProjectActivity = await GetSelectedProjectActivity(item);
		var projectWorkforces = await GetSelectedProjectWorkforces(item);
		if (projectWorkforces.None())
		{
			// If no selected workforce
			// and item is new and does not have changes
			// ignore it
			if (item.IsNew && !item.Entity.HasChanges)
				return;

			// if it has changes
			// get (or create) default workforce
			var projectWorkforce = await GetOrCreateDefaultProjectWorkforce();
			projectWorkforces = new[] { projectWorkforce };
		}
		else if (projectWorkforces.Length > 1)
			item.Entity.Quantity = 1;

		var vmsToAdd = new List<WorkforceViewModel>();
		// Both paths leave item.Entity as the record for the first resource and return only the
		// extra records.
		if (item.IsNew)
			vmsToAdd.AddRange(await CreateNewItems(projectWorkforces, item));
		else
			vmsToAdd.AddRange(await CreateOrUpdateItems(projectWorkforces, item));

		// update tags in case item maps to multiple workforce resources
		if (projectWorkforces.Length > 1)
			item.ResourcesDataContext.Tags.ReplaceAll(new[]
			{
				new ResourceViewModel
				{
					// After a split, the item shows only its first resource. For example, tags A
					// and B leave tag A on this item, and B appears on a new item.
					Id = item.Entity.ProjectWorkforce.Id,
					Text = item.Entity.ProjectWorkforce.Name,
				},
			});

		UpdateViewModels(vmsToAdd.ToArray());
	}

	/// <summary>
	/// Returns null when no activity is selected. An id absent from the cache means the user typed
	/// a new activity, so it is created from the trimmed text and cached. The selection is then
	/// replaced with one carrying the server id, keeping its LastUsedDate. UpdateProjectActivity
	/// runs for new and existing activities alike.
	/// </summary>
	private async Task<ProjectActivity> GetSelectedProjectActivity(WorkforceItemViewModel item)
	{
		if (item.ActivityDataContext.SelectedSuggestion is null)
			return null;

		var activityId = item.ActivityDataContext.SelectedSuggestion.Id;
		var projectActivity = _projectActivities.FirstOrDefault(a => a.Id == activityId);
		if (projectActivity is null)
		{
			projectActivity = await _dailyReportService.CreateProjectActivity(
				DailyReport.ProjectId, item.ActivityDataContext.SelectedSuggestion.Text.Trim());
			_projectActivities.Add(projectActivity);
			item.ActivityDataContext.SelectedSuggestion = new NewItemFromSuggestionViewModel
			{
				Id = projectActivity.Id,
				Text = projectActivity.Name,
				LastUsedDate = item.ActivityDataContext.SelectedSuggestion.LastUsedDate,
			};
		}

		await _dailyReportService.UpdateProjectActivity(
			projectActivity, item.ActivityDataContext.SelectedSuggestion.LastUsedDate);

		return projectActivity;
	}

	/// <summary>
	/// Each tag is matched to a cached resource by id, and missing ones are created from the
	/// trimmed text. The tags are replaced only when something was created, so new tags carry
	/// server ids afterwards. The last-used date comes from the suggestion with the tag's original
	/// id, or is null when none matches.
	/// </summary>
	private async Task<ProjectWorkforce[]> GetSelectedProjectWorkforces(WorkforceItemViewModel item)
	{
		var tags = item.ResourcesDataContext.Tags.ToArray();
		var projectWorkforces = new List<ProjectWorkforce>();
		var savedTags = new List<ITag>();
		var tagsCreated = false;
		foreach (var tag in tags)
		{
			var projectWorkforce = _projectWorkforces.FirstOrDefault(w => w.Id == tag.Id);
			if (projectWorkforce is null)
			{
				projectWorkforce = await _dailyReportService.CreateProjectWorkforce(
					DailyReport.ProjectId, tag.Text.Trim());
				_projectWorkforces.Add(projectWorkforce);
				savedTags.Add(new ResourceViewModel { Id = projectWorkforce.Id, Text = projectWorkforce.Name });
				tagsCreated = true;
			}
			else
			{
				savedTags.Add(tag);
			}

			projectWorkforces.Add(projectWorkforce);

			var selectedSuggestion = item.ResourcesDataContext.Suggestions.FirstOrDefault(s => s.Id == tag.Id);
			await _dailyReportService.UpdateProjectWorkforce(projectWorkforce, selectedSuggestion?.LastUsedDate);
		}

		if (tagsCreated)
			item.ResourcesDataContext.Tags.ReplaceAll(savedTags.ToArray());

		return [.. projectWorkforces];
	}

	/// <summary>
	/// Matches by exact localized name, so the default resource is created on the server at most
	/// once while the cache holds it.
	/// </summary>
	private async Task<ProjectWorkforce> GetOrCreateDefaultProjectWorkforce()
	{
		var defaultName = TextSource.GetText("workforce_resource_name_default");
		var projectWorkforce = _projectWorkforces.FirstOrDefault(w => w.Name == defaultName);
		if (projectWorkforce is null)
		{
			projectWorkforce = await _dailyReportService.CreateProjectWorkforce(
				DailyReport.ProjectId, defaultName);
			_projectWorkforces.Add(projectWorkforce);
		}

		return projectWorkforce;
	}

	/// <summary>
	/// One service call creates a record for every resource. The first becomes the item's entity
	/// and joins DailyReport.Workforces, and IsNew is cleared. The toast is not awaited, so saving
	/// continues at once.
	/// </summary>
	private async Task<WorkforceViewModel[]> CreateNewItems(ProjectWorkforce[] projectWorkforces, WorkforceItemViewModel item)
	{
		var vms = await CreateWorkforces(projectWorkforces, item);

		var firstWorkforce = vms.First();
		ShowSavedToast().FireAndForget();

		DailyReport.Workforces.Add(firstWorkforce);
		item.IsNew = false;
		item.Entity = firstWorkforce;

		return vms.Skip(1).ToArray();
	}

	/// <summary>
	/// The existing record is reassigned to the first resource and sent to the server only if it
	/// has changes. For example, with tags X, Y and Z, the record becomes X and new records are
	/// created for Y and Z.
	/// </summary>
	private async Task<WorkforceViewModel[]> CreateOrUpdateItems(ProjectWorkforce[] projectWorkforces, WorkforceItemViewModel item)
	{
		item.Entity.ProjectWorkforce = projectWorkforces.First();
		if (item.Entity.HasChanges)
		{
			ShowSavedToast().FireAndForget();
			await _dailyReportService.UpdateWorkforce(item.Entity.ToDailyReportWorkforce());
		}

		projectWorkforces = projectWorkforces.Skip(1).ToArray();
		return projectWorkforces.Any() ? await CreateWorkforces(projectWorkforces, item) : [];
	}


	/// <summary>
	/// Every record shares the item's activity, quantity, duration and notes. Each returned record
	/// is mapped back to its cached resource by ProjectWorkforceId.
	/// </summary>
	private async Task<WorkforceViewModel[]> CreateWorkforces(ProjectWorkforce[] projectWorkforces, WorkforceItemViewModel item)
	{
		var projectWorkforceIds = projectWorkforces.Select(w => w.Id).ToArray();
		var workforces = await _dailyReportService.CreateWorkforces(
			DailyReport.ProjectId, DailyReport.Id,
			projectWorkforceIds, item.Entity.ProjectActivity?.Id,
			item.Entity.Quantity, item.Entity.Duration, item.Entity.Notes);

		return workforces
			.Select(w =>
			{
				var projectWorkforce = _projectWorkforces.FirstOrDefault(pw => pw.Id == w.ProjectWorkforceId);
				return new WorkforceViewModel(w)
				{
					ProjectWorkforce = projectWorkforce,
					ProjectActivity = item.Entity.ProjectActivity,
				};
			})
			.ToArray();
	}

	/// <summary>
	/// Returns without changing the selection when there are no extra records. Otherwise it appends
	/// them to the report and to Items, then selects the first new item.
	/// </summary>
	private void UpdateViewModels(WorkforceViewModel[] workforces)
	{
		if (workforces.None())
			return;

		DailyReport.Workforces.AddRange(workforces);
		var itemViewModels = GetItemViewModels(workforces);
		Items.AddRange(itemViewModels);
		SelectItemCommand.ExecuteIfPossible(itemViewModels.FirstOrDefault());
	}

	/// <summary>
	/// The item leaves Items first. Only an item already saved (not IsNew) is deleted on the server
	/// and removed from the report. The first remaining item is then selected.
	/// </summary>
	private async Task DeleteItem(WorkforceItemViewModel item)
	{
		Items.Remove(item);
		if (!item.IsNew)
		{
			var @entity = item.Entity.ToDailyReportWorkforce();
			await _dailyReportService.DeleteWorkforce(@entity);
			DailyReport.Workforces.Remove(item.Entity);
		}

		SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
	}

	/// <summary>
	/// Suggestion arrays can be passed in so a batch shares one build. The item's add and delete
	/// commands route to the section's commands, with delete bound to this item.
	/// </summary>
	private WorkforceItemViewModel GetItemViewModel(
		WorkforceViewModel workforce,
		NewTagSuggestionViewModel[] workforceSuggestions = null,
		NewItemFromSuggestionViewModel[] activitySuggestions = null)
	{
		var item = new WorkforceItemViewModel(workforce, _subscriptions)
		{
			DefaultTitle = TextSource.GetText("workforce_resource_name_default")
		};
		item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible(null));
		item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));

		item.ResourcesDataContext.Suggestions.AddRange(workforceSuggestions ?? GetWorkforceSuggestions());
		item.ActivityDataContext.Suggestions.AddRange(activitySuggestions ?? GetActivitySuggestions());

		// Preselect workforce
		if (item.Entity.ProjectWorkforce is not null)
		{
			item.ResourcesDataContext.Tags.Add(new ResourceViewModel
			{
				Id = item.Entity.ProjectWorkforce.Id,
				Text = item.Entity.ProjectWorkforce.Name,
			});
		}

		// Preselect activity
		if (item.Entity.ProjectActivity is not null)
		{
			// Activity preselection matches by id among the suggestions and stays null when there
			// is no match.
			var selectedSuggestion = item.ActivityDataContext.Suggestions
				.FirstOrDefault(s => s.Id == item.Entity.ProjectActivity.Id);
			item.ActivityDataContext.SelectedSuggestion = selectedSuggestion;
		}

		return item;
	}

	/// <summary>
	/// Builds the suggestion arrays once for the whole batch rather than once per item.
	/// </summary>
	private WorkforceItemViewModel[] GetItemViewModels(IEnumerable<WorkforceViewModel> workforces)
	{
		var workforceSuggestions = GetWorkforceSuggestions();
		var activitySuggestions = GetActivitySuggestions();
		return workforces
			.Select(w => GetItemViewModel(w, workforceSuggestions, activitySuggestions))
			.ToArray();
	}

	/// <summary>
	/// Copies each cached resource's id, name and last-used date into a suggestion.
	/// </summary>
	private NewTagSuggestionViewModel[] GetWorkforceSuggestions()
	{
		return
		[
			.. _projectWorkforces.Safe()
				.Select(w => new NewTagSuggestionViewModel
				{
					Id = w.Id,
					Text = w.Name,
					LastUsedDate = w.LastUsedDate,
				}),
		];
	}

	private NewItemFromSuggestionViewModel[] GetActivitySuggestions()
	{
		return
		[
			.. _projectActivities.Safe()
				.Select(a => new NewItemFromSuggestionViewModel
				{
					Id = a.Id,
					Text = a.Name,
					LastUsedDate = a.LastUsedDate,
				}),
		];
	}
}
