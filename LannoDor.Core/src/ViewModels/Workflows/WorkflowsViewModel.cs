/*
 * Shows the workflows of one type within a project, narrowed by a search text, by values selected
 * in a filter panel and by a current-user assignee toggle, and optionally split into groups.
 * Prepare stores the project and type ids, Initialize syncs and loads the workflows, InitFilters
 * reapplies saved panel selections, and SetDefaultGroupBy then turns on grouping by status
 * category and status. Panel selections pass through RefreshItems into
 * FilteredWorkflowsUsingFilter, and the search text passes through FilteredWorkflowsByText.
 * ApplyFilters intersects the two into FilteredWorkflows, whose setter rebuilds WorkflowGroups.
 * Pills in WorkflowFilters mirror the current-user and grouping choices, and the selected panel
 * values are also turned into a WorkflowListFilters request for XLS export.
 */
using System;
using System.Windows.Input;
using ViewModels.Browse;
using Models.Navigation;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Models;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Messages.Workflow;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.ViewModels.Workflows.Modals;
using LannoDor.Core.ViewModels.Workflows.Popovers;
using LannoDor.Core.ViewModelsContext;
using System.Collections.Immutable;
using Microsoft.IdentityModel.Tokens;
using System.Collections.ObjectModel;
using Environment = System.Environment;

namespace LannoDor.Core.ViewModels.Workflows
{
	public class WorkflowsViewModel : BaseBrowseViewModel
	{
		ProjectRole _projectRole;
		/// <summary>
		/// Every workflow of the current type, ordered by Number; both the text search and the
		/// panel filters start from this array.
		/// </summary>
		WorkflowViewModel[] _workflows;
		/// <summary>
		/// The result shown in the list: the text-search matches that also pass the panel filters,
		/// as set by ApplyFilters.
		/// </summary>
		WorkflowViewModel[] _filteredWorkflows;
		/// <summary>
		/// Pills for the active choices; at most one has IsGrouping set, because ChangeGroupBy
		/// removes the old grouping pill before adding a new one.
		/// </summary>
		ObservableList<WorkflowFilterPillViewModel> _workflowFilters;
		bool _isFilteredByCurrentUser;
		/// <summary>
		/// True while a grouping other than None is in force; it is set at the end of
		/// ChangeGroupBy.
		/// </summary>
		bool _hasGroupingFilter;
		string _filterText;
		int _activeFiltersCount;
		IDropdownItem _selectedGroupBy;
		WorkflowGroupBy _groupBy;
		List<GroupedWorkflowsViewModel> _workflowGroups = new List<GroupedWorkflowsViewModel>();
		ObservableCollection<DropDownItem> _workflowGroupByFilters;

		bool _shouldShowMoreWorkflowsBanner;

		protected ProjectRole ProjectRole
		{
			get => _projectRole;
			set
			{
				// CanCreateWorkflow is computed from the role, so a new role must re-notify it and
				// re-query the create command, or the button keeps its old enabled state.
				if (SetProperty(ref _projectRole, value))
				{
					RaisePropertyChanged(nameof(CanCreateWorkflow));
					CreateWorkflowCommand?.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// Gives each grouping option except None a new Guid, made per instance, so dropdown items
		/// and grouping pills can refer to an option by id; ids from another instance never match.
		/// </summary>
		readonly Dictionary<Guid, WorkflowGroupBy> _workflowGroupBys = Enum
			.GetValues(typeof(WorkflowGroupBy))
			.Cast<WorkflowGroupBy>()
			.Except(new WorkflowGroupBy[] { WorkflowGroupBy.None })
			.ToDictionary(t => Guid.NewGuid(), t => t);

		private readonly IWorkflowFilterService _workflowFilterService;
		readonly IOrganizationService _organizationService;
		readonly IWorkflowService _workflowService;
		readonly IProjectService _projectService;
		private readonly IContextManager _contextManager;
		private readonly IFeatureService _featureService;
		Project _project;
		Guid _workflowTypeId;
		IDisposable _removeFilterMessageToken;

		/// <summary>
		/// Workflows that pass the panel selections, ignoring the search text. It starts empty, so
		/// until InitFilters sets it, the intersection in ApplyFilters is empty too.
		/// </summary>
		public WorkflowViewModel[] FilteredWorkflowsUsingFilter { get; set; } = Array.Empty<WorkflowViewModel>();

		public WorkflowsViewModel(IWorkflowFilterService workflowFilterService,
			IProjectBrowseService projectBrowseService,
			IOrganizationService organizationService,
			IWorkflowService workflowService,
			IProjectService projectService,
			IContextManager contextManager,
			IFeatureService featureService) : base(projectBrowseService)
		{
			_workflowFilterService = workflowFilterService;
			_organizationService = organizationService;
			_workflowService = workflowService;
			_projectService = projectService;
			_contextManager = contextManager;
			_featureService = featureService;
		}

		/// <summary>
		/// Both ids must be set before Initialize, which loads by ProjectId and keeps only
		/// workflows of _workflowTypeId.
		/// </summary>
		public override void Prepare(LegacyNavigationModel parameter)
		{
			ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
			_workflowTypeId = parameter.Get<Guid>("workflowTypeId", p => p.SafeToGuid());
			WorkflowTypeId = _workflowTypeId;
		}

		/// <summary>
		/// Loads the role, the project and the organization flags first, so the trial and banner
		/// texts are ready, then loads the workflows under a progress indicator. The banner setting
		/// is stored per project and defaults to shown when nothing has been saved.
		/// </summary>
		public override async Task Initialize()
		{
			await base.Initialize();

			ProjectRole = await _projectService.GetProjectRole(ProjectId);

			_project = await _projectService.GetSimpleProject(ProjectId);

			if (_project.OrganizationId.HasValue)
			{
				var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
				HasTrialAccount = org.IsTrial;
				CanManageProjects = org.CanManageProjects;
				await RaisePropertyChanged(nameof(HasTrialAccount));
				await RaisePropertyChanged(nameof(CanManageProjects));
			}

			// Raised even when the project has no organization; the flags then stay false, so the
			// trial state is off and the banner shows the non-admin text.
			await RaisePropertyChanged(nameof(IsOwnerOnTrial));
			await RaisePropertyChanged(nameof(MoreWorkflowsBannerText));

			ShouldShowMoreWorkflowsBanner = await AccountService.GetSetting($"{ProjectId}_moreWorkflowsBanner", true);

			// SetDefaultGroupBy must come after LoadWorkflows: InitFilters creates
			// WorkflowFilters, and without it ChangeGroupBy would skip adding the grouping pill.
			using (Progress(true, true, "progress_loading"))
			{
				await LoadWorkflows();
				SetDefaultGroupBy();
			}
		}

		/// <summary>
		/// Builds one dropdown item per grouping option, labelled by a key such as
		/// WorkflowGroupBy_StatusCategoryAndStatus, and preselects StatusCategoryAndStatus;
		/// ChangeGroupBy then applies that choice as if the user had picked it.
		/// </summary>
		private void SetDefaultGroupBy()
		{
			WorkflowGroupByFilters = new(_workflowGroupBys.Select(g => new DropDownItem
			{
				Id = g.Key,
				Name = Localize($"{g.Value.GetType().Name}_{Enum.GetName(g.Value.GetType(), g.Value)}"),
				IsActive = true,
				Selected = g.Value == WorkflowGroupBy.StatusCategoryAndStatus
			}).ToList());

			SelectedGroupBy = WorkflowGroupByFilters.FirstOrDefault(g => g.Selected);

			ChangeGroupBy(SelectedGroupBy.Id, SelectedGroupBy.Selected);
		}

		/// <summary>
		/// On later appearances the list is rebuilt from the local context without a server sync,
		/// so changes made while the view was hidden show up.
		/// </summary>
		public override void ViewWillAppear(bool isFirstTime)
		{
			base.ViewWillAppear(isFirstTime);

			if (!isFirstTime)
			{
				using (Progress(true, true, "progress_loading"))
				{
					InitWorkflows(false).FireAndForget();
				}
			}

			// Subscribes on every appearance, and ViewWillDisappear disposes the token, so
			// clear-filter messages are handled only while the view is visible.
			_removeFilterMessageToken = _messenger.Subscribe<ClearFilterMessage>(ClearSelectedFilter);
		}

		public override void ViewWillDisappear()
		{
			base.ViewWillDisappear();

			_removeFilterMessageToken?.Dispose();
		}

		protected override void InitCommands()
		{
			base.InitCommands();

			SelectionChangedCommand = CommandFactory.CreateCommand<WorkflowViewModel>(SelectWorkflow);
			ShowAddMenuCommand = CommandFactory.CreateCommand<object>(ShowAddMenu);
			CreateWorkflowCommand = CommandFactory.CreateCommand(CreateNewWorkflow, () => CanCreateWorkflow);
			ToggleFilterByCurrentUserCommand = CommandFactory.CreateCommand(ToggleFilterByCurrentUser);
			ClearAllCommand = CommandFactory.CreateCommand(ClearAllFilters);
			ShowWorkflowFiltersCommand = CommandFactory.CreateCommand<object>(ShowWorkflowFilters);
			GroupByChangedCommand = CommandFactory.CreateCommand<IDropdownItem>(OnGroupByChanged);
			SelectGroupByCommand = CommandFactory.CreateCommand<IDropdownItem>(SelectGroupBy);
			ExportListInXlsCommand = CommandFactory.CreateAsyncCommand(ExportListInXls);
			CloseBannerCommand = CommandFactory.CreateCommand(CloseBanner);
		}

		public ICommand SelectionChangedCommand { get; private set; }

		public ICommand ShowAddMenuCommand { get; private set; }

		public ICommand CreateWorkflowCommand { get; private set; }

		public ICommand ToggleFilterByCurrentUserCommand { get; private set; }

		public ICommand ClearAllCommand { get; private set; }

		public ICommand ShowWorkflowFiltersCommand { get; private set; }

		public ICommand GroupByChangedCommand { get; set; }

		public ICommand SelectGroupByCommand { get; private set; }

		public ICommand ExportListInXlsCommand { get; private set; }

		public ICommand CloseBannerCommand { get; private set; }

		public object CreateWorkflowMenuButton { get; private set; }

		/// <summary>
		/// Replacing the full list regroups at once, because the grouping reads both this array and
		/// FilteredWorkflows.
		/// </summary>
		public WorkflowViewModel[] Workflows
		{
			get => _workflows;
			set
			{
				if (SetProperty(ref _workflows, value))
				{
					RaisePropertyChanged(nameof(HasWorkflows));
					RefreshWorkflowGroups();
				}
			}
		}

		/// <summary>
		/// Every change of the visible result refreshes HasWorkflows and rebuilds WorkflowGroups.
		/// </summary>
		public WorkflowViewModel[] FilteredWorkflows
		{
			get => _filteredWorkflows;
			set
			{
				if (SetProperty(ref _filteredWorkflows, value))
				{
					RaisePropertyChanged(nameof(HasWorkflows));
					RefreshWorkflowGroups();
				}
			}

		}

		public bool HasWorkflows => !FilteredWorkflows.None();

		public string NoWorkflowMessage => ProjectRole.IsWorkflowResponder()
			? Localize("workflow_no_items_assigned_message")
			: string.Format(Localize("workflow_no_workflow_message"), LocalizedTitle);

		/// <summary>
		/// Read-only types use a localization key built from the singular name, lowercased with
		/// spaces turned into underscores, so a type named Daily Check reads
		/// daily_check_localized_title; other types show their plural name as is.
		/// </summary>
		public string LocalizedTitle => WorkflowType is not null && WorkflowType.IsReadOnly
			? Localize($"{WorkflowType?.NameSingular.Replace(" ", "_").ToLower()}_localized_title")
			: WorkflowType?.NamePlural;

		public string LocalizedTitleSingular => WorkflowType is not null && WorkflowType.IsReadOnly
			? Localize($"{WorkflowType.NameSingular.Replace(" ", "_").ToLower()}_localized_title_singular")
			: WorkflowType?.NameSingular;

		public string AddWorkflowTitle => string.Format(Localize("workflow_create_workflow"), WorkflowType?.Prefix);

		/// <summary>
		/// Shows the visible count, plus the total when the two differ: 3 of 10 shown gives Title
		/// (3/10), and all 10 shown gives Title (10).
		/// </summary>
		public string WorkflowTitle => $"{LocalizedTitle} ({FilteredWorkflows?.Length}{(FilteredWorkflows?.Length == Workflows?.Length ? string.Empty : $"/{Workflows?.Length}")})";

		public ObservableList<WorkflowFilterPillViewModel> WorkflowFilters
		{
			get { return _workflowFilters; }
			set { SetProperty(ref _workflowFilters, value); }
		}

		public bool IsFilteredByCurrentUser
		{
			get { return _isFilteredByCurrentUser; }
			set
			{
				if (SetProperty(ref _isFilteredByCurrentUser, value))
				{
					RaiseFilterPropertyChanged();
				}
			}
		}

		public bool HasGroupingFilter
		{
			get { return _hasGroupingFilter; }
			set
			{
				if (SetProperty(ref _hasGroupingFilter, value))
				{
					RaiseFilterPropertyChanged();
				}
			}
		}

		/// <summary>
		/// True when the toggle, the search text or grouping is in force; panel selections are
		/// counted in FiltersCount instead.
		/// </summary>
		public bool FilterApplied => IsFilteredByCurrentUser || !string.IsNullOrEmpty(FilterText) || HasGroupingFilter;

		public string FilterText
		{
			get
			{
				return _filterText;
			}
			set
			{
				// Every change of the search text re-runs ApplyFilters, so the list follows typing
				// while the panel result stays as it is.
				if (SetProperty(ref _filterText, value))
				{
					ApplyFilters();
					RaiseFilterPropertyChanged();
				}
			}
		}
		public string AllWorkflowText => string.Format(Localize("workflow_all_workflows_filter_message"), LocalizedTitle, FilteredWorkflows?.Length);

		public int ActiveFiltersCount
		{
			get => _activeFiltersCount;
			set
			{
				if (SetProperty(ref _activeFiltersCount, value))
					RaisePropertyChanged(nameof(FiltersCount));
			}
		}

		public IDropdownItem SelectedGroupBy
		{
			get
			{
				return _selectedGroupBy;
			}
			set
			{
				SetProperty(ref _selectedGroupBy, value);
			}
		}

		/// <summary>
		/// A new grouping regroups the current result; None gives a flat list, as IsGrouped
		/// reports.
		/// </summary>
		public WorkflowGroupBy GroupBy
		{
			get => _groupBy;
			set
			{
				if (SetProperty(ref _groupBy, value))
				{
					RefreshWorkflowGroups();
				}
			}
		}

		public List<GroupedWorkflowsViewModel> WorkflowGroups
		{
			get => _workflowGroups;
			private set => SetProperty(ref _workflowGroups, value);
		}

		public bool IsGrouped => GroupBy != WorkflowGroupBy.None;

		public WorkflowType WorkflowType { get; set; }

		public ObservableCollection<DropDownItem> WorkflowGroupByFilters
		{
			get => _workflowGroupByFilters;
			set => SetProperty(ref _workflowGroupByFilters, value);
		}

		private bool HasTrialAccount { get; set; }

		private bool CanManageProjects { get; set; }

		public bool IsOwnerOnTrial => _project is not null && CanManageProjects && HasTrialAccount;

		/// <summary>
		/// Selected panel values plus one for a non-empty search: two selected values and the text
		/// pump give 3.
		/// </summary>
		public int FiltersCount => ActiveFiltersCount + (string.IsNullOrEmpty(FilterText) ? 0 : 1);

		public bool ShouldShowMoreWorkflowsBanner
		{
			get => _shouldShowMoreWorkflowsBanner;
			set => SetProperty(ref _shouldShowMoreWorkflowsBanner, value);
		}

		public string MoreWorkflowsBannerText => CanManageProjects
			? Localize("workflow_more_workflow_admin")
			: Localize("workflow_more_workflow_non_admin");

		/// <summary>
		/// Text-search matches over all workflows, independent of the panel; null while Workflows
		/// is null.
		/// </summary>
		public WorkflowViewModel[] FilteredWorkflowsByText => Workflows?.FilterBySearchPatterns(FilterText);

		public bool CanCreateWorkflow => _projectRole.CanCreateWorkflow();

		/// <summary>
		/// Rebuilds FilteredWorkflowsUsingFilter from the filter values whose Id is in the given
		/// list, then refreshes the visible result. For list types, each condition tests membership
		/// among all selected values of that type, so those values are alternatives; different
		/// types must all hold, because each one adds a further Where. With no ids every workflow
		/// passes. With no workflows the method returns at once and leaves the panel result and the
		/// count unchanged.
		/// </summary>
		public void RefreshItems(ObservableList<Guid> workflowFilteredValueIds)
		{
			if (Workflows is null || !Workflows.Any())
				return;

			// Keeps the service's filter values whose Id appears in the list, in the service's
			// order; an id listed twice yields that value twice.
			var tmp = workflowFilteredValueIds is not null && workflowFilteredValueIds.Any()
					? _workflowFilterService.WorkflowFilterValues
						.SelectMany(originalValue => workflowFilteredValueIds, (originalValue, value) => new { originalValue, value })
						.Where(a => a.value == a.originalValue.Id)
						.Select(a => a.originalValue)
						.ToList()
					: new List<WorkflowFilterValuesViewModel>();

			// AsEnumerable over an in-memory array keeps the Where chain deferred until ToList
			// below. The lambdas capture tmp and filterValue, so they must not change before the
			// query is run.
			var workflows = Workflows.AsEnumerable();

			var today = DateTime.Now.Date;

			// For list types such as status or priority, each selected value adds the same
			// condition again, which leaves the result unchanged; for range and date types, each
			// value adds its own condition, so all of them must hold.
			foreach (var filterValue in tmp)
			{
				switch (filterValue.FilterType)
				{
					case WorkflowFilterType.AssignedUsersAndGroups:
						var ids = tmp
							.Where(f => f.FilterType == WorkflowFilterType.AssignedUsersAndGroups)
							.Select(f => f.ValueId);

						// Passes when any assignee of the workflow is among the selected assignee
						// values.
						workflows = workflows.Where(w => w.SelectedAssignees.Any(a => ids.Contains(a.Id)));
						break;
					case WorkflowFilterType.RaisedBy:
						// Once a raised-by value is selected, a workflow with no raiser is
						// excluded.
						workflows = workflows.Where(w => w.SelectedRaisedBy is not null && tmp.Where(f => f.FilterType == WorkflowFilterType.RaisedBy)
							.Select(f => f.ValueId)
							.Contains(w.SelectedRaisedBy.Id));
						break;
					case WorkflowFilterType.Status:
						workflows = workflows.Where(w => tmp.Where(f => f.FilterType == WorkflowFilterType.Status)
							.Select(f => f.ValueId)
							.Contains(w.SelectedStatus.Id));
						break;
					case WorkflowFilterType.Priority:
						workflows = workflows.Where(w => tmp.Where(f => f.FilterType == WorkflowFilterType.Priority)
							.Select(f => f.ValueId)
							.Contains(w.SelectedPriority.Id));
						break;
					case WorkflowFilterType.Discipline:
						// Passes when any discipline id of the workflow matches the ValueId of any
						// value in tmp.
						workflows = workflows.Where(w => w.SelectedDisciplines
							.Select(a => a.Id)
							.Any(id => tmp
							.Select(f => f.ValueId)
							.Contains(id)));
						break;
					case WorkflowFilterType.CostIncrease:
						// Each range value brings its own bounds; IsBetween shows how TextBelow
						// and TextAbove limit the impact.
						workflows = workflows.Where(w => IsBetween(w.CostImpact, filterValue.TextBelow, filterValue.TextAbove));
						break;
					case WorkflowFilterType.ScheduleIncrease:
						workflows = workflows.Where(w => IsBetween(w.ScheduleImpact, filterValue.TextBelow, filterValue.TextAbove));
						break;
					case WorkflowFilterType.DatesClosure:
						workflows = workflows.Where(w => tmp.Where(f => f.FilterType == WorkflowFilterType.DatesClosure)
							.Select(f => f.WorkflowStatusType)
							.Contains(w.WorkflowStatusType));
						break;
					case WorkflowFilterType.DueDates:
						// With today at midnight on the 10th and dates at midnight, NextThreeDays
						// keeps the 11th to the 13th and LastSevenDays keeps the 3rd to the 9th;
						// today itself falls in neither.
						switch (filterValue.DueDateFilters)
						{
							case DueDateFilters.OverDue:
								workflows = workflows.Where(w => w.IsPastDueDate);
								break;
							case DueDateFilters.Today:
								workflows = workflows.Where(w => w.DateRequired == today);
								break;
							case DueDateFilters.Tomorrow:
								workflows = workflows.Where(w => w.DateRequired == today.AddDays(1));
								break;
							case DueDateFilters.NextThreeDays:
								workflows = workflows.Where(w => w.DateRequired <= today.AddDays(3) && w.DateRequired > today);
								break;
							case DueDateFilters.NextSevenDays:
								workflows = workflows.Where(w => w.DateRequired <= today.AddDays(7) && w.DateRequired > today);
								break;
							case DueDateFilters.NextFourteenDays:
								workflows = workflows.Where(w => w.DateRequired <= today.AddDays(14) && w.DateRequired > today);
								break;
							case DueDateFilters.LastSevenDays:
								workflows = workflows.Where(w => w.DateRequired < today && w.DateRequired >= today.AddDays(-7));
								break;
							case DueDateFilters.LastFourteenDays:
								workflows = workflows.Where(w => w.DateRequired < today && w.DateRequired >= today.AddDays(-14));
								break;
						}
						break;
					case WorkflowFilterType.DatesOpened:
						switch (filterValue.DateFilters)
						{
							case DateFilters.Today:
								// Today checks for null before reading the date part, so the time
								// of day is ignored; in the range cases a lifted comparison with
								// null is false, so workflows with no opening date drop out.
								workflows = workflows.Where(w => w.DateOpened is not null && w.DateOpened.Value.Date == today);
								break;
							case DateFilters.LastSevenDays:
								workflows = workflows.Where(w => w.DateOpened < today && w.DateOpened >= today.AddDays(-7));
								break;
							case DateFilters.LastFourteenDays:
								workflows = workflows.Where(w => w.DateOpened < today && w.DateOpened >= today.AddDays(-14));
								break;
						}
						break;
					case WorkflowFilterType.DatesClosed:
						switch (filterValue.DateFilters)
						{
							case DateFilters.Today:
								workflows = workflows.Where(w => w.DateClosed is not null && w.DateClosed.Value.Date == today);
								break;
							case DateFilters.LastSevenDays:
								workflows = workflows.Where(w => w.DateClosed < today && w.DateClosed >= today.AddDays(-7));
								break;
							case DateFilters.LastFourteenDays:
								workflows = workflows.Where(w => w.DateClosed < today && w.DateClosed >= today.AddDays(-14));
								break;
						}
						break;
				}
			}

			// Runs the deferred query once, against the values captured by the lambdas.
			FilteredWorkflowsUsingFilter = workflows.ToList().ToArray();

			// Counts every selected value held by the service, not only those in the given list.
			ActiveFiltersCount = _workflowFilterService.WorkflowFilterValues.Count(v => v.Selected);

			ApplyFilters();
		}

		/// <summary>
		/// below is the upper bound and above the lower bound, both inclusive. With below 100 and
		/// above 10, 50 passes and 150 fails; with only below 100, values up to 100 pass; with only
		/// above 10, values from 10 up pass. With no bounds every value passes, even null, but once
		/// any bound is set a null value fails.
		/// </summary>
		private static bool IsBetween(decimal? value, decimal? below, decimal? above)
		{
			if (below is null && above is null)
			{
				return true;
			}

			if (value is null)
			{
				return false;
			}

			if (below is null)
			{
				return value.Value >= above;
			}

			if (above is null)
			{
				return value.Value <= below;
			}

			return value.Value <= below && value.Value >= above;
		}

		/// <summary>
		/// Syncs and loads the project's workflows into the local context, then finds the type
		/// matching _workflowTypeId so the titles and messages can be raised before the list is
		/// built. WorkflowType stays null when no type matches, and the title properties read it
		/// with null-conditional access.
		/// </summary>
		async Task LoadWorkflows()
		{
			await _workflowService.SyncDown(ProjectId).Safe();
			await _contextManager.Workflows.Load(ProjectId).Safe();

			WorkflowType = (await _workflowService.GetTypes(ProjectId)).FirstOrDefault((WorkflowType type) => type.Id == _workflowTypeId);

			await RaisePropertyChanged(nameof(WorkflowTitle));
			await RaisePropertyChanged(nameof(NoWorkflowMessage));
			await RaisePropertyChanged(nameof(AddWorkflowTitle));

			await InitWorkflows(true);
		}

		/// <summary>
		/// Takes the current type's workflows from the local context, orders them by Number and
		/// publishes them on the first load or when the count has changed. Filters are then set up
		/// again each time, so saved panel selections apply to the new list.
		/// </summary>
		async Task InitWorkflows(bool isFirstTime)
		{
			var workflows = _contextManager.Workflows.List()
				.Where(workflow => workflow.WorkflowType is not null && workflow.WorkflowType.Id == _workflowTypeId)
				.OrderBy(r => r.Number)
				.ToArray();

			// Only a change in count is detected here; edits that keep the count leave the
			// existing array in place.
			var newItemAdded = workflows.Length != Workflows?.Length;

			if (newItemAdded || isFirstTime)
			{
				Workflows = workflows;
			}

			// With grouping active, regroups even when Workflows was not replaced.
			if (HasGroupingFilter)
			{
				await RaisePropertyChanged(nameof(GroupBy));
				RefreshWorkflowGroups();
			}

			await InitFilters();
		}

		void RefreshWorkflowGroups()
		{
			// Groups are built from both the visible result and the full list, with Localize
			// passed along.
			WorkflowGroups = WorkflowGrouping.Group(FilteredWorkflows, Workflows, GroupBy, Localize);
			RaisePropertyChanged(nameof(IsGrouped));
		}

		/// <summary>
		/// Prepares the filter service for this project and type, then rebuilds the panel result
		/// from the values the service reports as selected. With none selected, or a null list of
		/// values, ApplyFilters runs with the full list as the panel result.
		/// </summary>
		async Task InitFilters()
		{
			await _workflowFilterService.SetupFilters(ProjectId, _workflowTypeId);

			WorkflowFilters ??= new ObservableList<WorkflowFilterPillViewModel>();
			// Resets the panel result to the full list before the saved selections are reapplied.
			// Without selections, the panel result shows everything and only the search text narrows it.
			FilteredWorkflowsUsingFilter = Workflows;

			var selectedFilterValuesList = _workflowFilterService.WorkflowFilterValues?
				.Where(wf => wf.Selected)
				.ToList();

			var selectedIds = selectedFilterValuesList
				?.Select(f => f.Id)
				.ToList();

			if (selectedIds is not null && selectedIds.Any())
			{
				RefreshItems(new ObservableList<Guid>(selectedIds));
			}
			else
			{
				ApplyFilters();
			}

			RaiseFilterPropertyChanged();
		}

		void SelectWorkflow(WorkflowViewModel workflowViewModel)
		{
			// A workflow flagged with invalid data shows an error alert and is not opened.
			if (workflowViewModel.HasInvalidData)
			{
				AsyncAlert.ShowSystem(Localize("error"), string.Format(Localize("workflow_invalid_data_message"), workflowViewModel.Name), Localize("ok"));
				return;
			}

			ShowViewModel<WorkflowDetailViewModel, WorkflowNavModel>(new WorkflowNavModel
			{
				ProjectId = ProjectId,
				WorkflowId = workflowViewModel?.Id,
				WorkflowTypeId = _workflowTypeId
			});
		}

		void ShowAddMenu(object sender)
		{
			// Stores the sender in CreateWorkflowMenuButton and shows the create menu popover from
			// it.
			CreateWorkflowMenuButton = sender;

			ShowPopoverViewModel<CreateWorkflowMenuViewModel>(sender, null);
		}

		void CreateNewWorkflow()
		{
			// Same navigation as SelectWorkflow, but with a null WorkflowId.
			ShowViewModel<WorkflowDetailViewModel, WorkflowNavModel>(new WorkflowNavModel
			{
				ProjectId = ProjectId,
				WorkflowId = null,
				WorkflowTypeId = _workflowTypeId
			});
		}

		/// <summary>
		/// Empties the pills and resets the toggle, the search text and grouping. The setters
		/// notify only when a value changes, so the final RaiseFilterPropertyChanged covers the
		/// case where nothing changed.
		/// </summary>
		void ClearAllFilters()
		{
			WorkflowFilters?.Clear();
			FilteredWorkflows = Workflows;
			IsFilteredByCurrentUser = false;
			FilterText = string.Empty;
			HasGroupingFilter = false;

			// WorkflowFilters is already empty here, so ClearAssigneeFilter only deselects the
			// current-user assignee value in the service and recomputes the panel result.
			ClearAssigneeFilter();
			ClearGroupByFilter();

			RaiseFilterPropertyChanged();
		}

		/// <summary>
		/// Keeps the current-user pill, keyed by the account id, and the matching assignee value in
		/// the service in step. When the toggle is off and a pill exists, both are removed; when no
		/// pill exists, one is added and the value is selected.
		/// </summary>
		void FilterByCurrentUser()
		{
			var filter = WorkflowFilters?.FirstOrDefault(w => w?.SelectedFilterId == CurrentAccount.Id);


			if (!IsFilteredByCurrentUser)
			{
				if (filter != null)
				{
					WorkflowFilters?.Remove(filter);
					SetAssigneeSelectedInFilters(false);
				}
			}

			if (filter == null)
			{
				var workflowFilterViewModel = new WorkflowFilterPillViewModel
				{
					Prefix = Localize("workflow_filter_assignees"),
					SelectedFilterText = CurrentAccount.FullName,
					SelectedFilterId = CurrentAccount.Id
				};

				WorkflowFilters?.Add(workflowFilterViewModel);
				SetAssigneeSelectedInFilters(true);
			}
		}

		void ToggleFilterByCurrentUser()
		{
			// The toggle is flipped before FilterByCurrentUser reads it.
			IsFilteredByCurrentUser = !IsFilteredByCurrentUser;
			FilterByCurrentUser();

			RaiseFilterPropertyChanged();
		}

		/// <summary>
		/// Marks the first assignee value flagged as the current user, reports it to the service
		/// and rebuilds the panel result from all values now selected. If no such value exists,
		/// nothing changes.
		/// </summary>
		void SetAssigneeSelectedInFilters(bool selected)
		{
			if (_workflowFilterService.WorkflowFilterValues is null)
				return;

			foreach (var item in _workflowFilterService.WorkflowFilterValues)
			{
				if (item.FilterType == WorkflowFilterType.AssignedUsersAndGroups && item.IsCurrentUser)
				{
					item.Selected = selected;
					_workflowFilterService.UpdateFilters(item.Id, item.Selected);

					var ids = _workflowFilterService.WorkflowFilterValues
						.Where(w => w.Selected)
						.Select(w => w.Id);

					RefreshItems(new ObservableList<Guid>(ids));
					break;
				}
			}
		}

		void ApplyFilters()
		{
			// Intersect keeps the text-search order and drops repeats, leaving the workflows that
			// match the text and also pass the panel; GroupBy is then re-raised so the view
			// re-reads the grouping.
			FilteredWorkflows = FilteredWorkflowsByText
				?.Intersect(FilteredWorkflowsUsingFilter)
				.ToArray();

			RaisePropertyChanged(nameof(GroupBy));
			RaiseFilterPropertyChanged();
		}

		/// <summary>
		/// Handles a dismissed pill, found by its SelectedFilterId. The grouping pill turns
		/// grouping off; any other pill is treated as the current-user pill, which switches the
		/// toggle off and deselects the current-user assignee value.
		/// </summary>
		void ClearSelectedFilter(ClearFilterMessage message)
		{
			var workflowFilterViewModel = WorkflowFilters.FirstOrDefault(wf => wf.SelectedFilterId == message.SelectedFilterId);
			if (workflowFilterViewModel is not null && workflowFilterViewModel.IsGrouping)
			{
				HasGroupingFilter = false;
				ClearGroupByFilter();
			} else
			{
				IsFilteredByCurrentUser = false;
				SetAssigneeSelectedInFilters(false);
			}

			WorkflowFilters.Remove(workflowFilterViewModel);
			
			ApplyFilters();
		}

		/// <summary>
		/// Deselects the current-user assignee value, then dismisses the first non-grouping pill
		/// through ClearSelectedFilter, which deselects that value again and reapplies the filters.
		/// </summary>
		public void ClearAssigneeFilter()
		{
			SetAssigneeSelectedInFilters(false);

			var workflowFilterViewModel = WorkflowFilters.FirstOrDefault(w => !w.IsGrouping);

			if (workflowFilterViewModel != null)
			{
				ClearSelectedFilter(new ClearFilterMessage(this, workflowFilterViewModel.SelectedFilterId));
			}
		}

		void RaiseFilterPropertyChanged()
		{
			RaisePropertyChanged(nameof(AllWorkflowText));
			RaisePropertyChanged(nameof(FilterApplied));
			RaisePropertyChanged(nameof(FiltersCount));
			RaisePropertyChanged(nameof(WorkflowTitle));
		}

		void ShowWorkflowFilters(object originatingView) =>
			ShowPopoverViewModel<WorkflowFiltersViewModel>(
				originatingView,
				new { projectId = ProjectId, workflowTypeId = _workflowTypeId });

		/// <summary>
		/// Applies the opposite of the item's current Selected flag without changing the item;
		/// SelectGroupBy flips the flag as well.
		/// </summary>
		void OnGroupByChanged(IDropdownItem selectedGroupBy)
		{
			ChangeGroupBy(selectedGroupBy.Id, !selectedGroupBy.Selected);
		}

		/// <summary>
		/// Single choice: every other item is deselected and the tapped one toggles, so tapping the
		/// active grouping again turns grouping off.
		/// </summary>
		void SelectGroupBy(IDropdownItem item)
		{
			if (item == null) return;

			var selected = !item.Selected;

			var removedItemsFromGroup = WorkflowGroupByFilters?
				.Where(g => g.Id != item.Id) ?? Enumerable.Empty<DropDownItem>();

			foreach (var g in removedItemsFromGroup)
				g.Selected = false;

			item.Selected = selected;

			SelectedGroupBy = item;

			ChangeGroupBy(item.Id, selected);
		}

		/// <summary>
		/// Replaces any grouping pill, then either applies the grouping whose Guid matches id and
		/// adds a pill labelled like the dropdown item, or sets None. The pill's SelectedFilterId
		/// is that Guid, which is how ClearSelectedFilter recognises it later.
		/// </summary>
		private void ChangeGroupBy(Guid id, bool selected)
		{
			var groupFilter = WorkflowFilters?
						.FirstOrDefault(x => x.IsGrouping);
			if (groupFilter is not null)
			{
				WorkflowFilters.Remove(groupFilter);
			}

			if (selected)
			{
				var item = _workflowGroupBys.FirstOrDefault(gb => gb.Key == id);
				GroupBy = item.Value;

				var workflowGroupByFilterViewModel = new WorkflowFilterPillViewModel
				{
					Prefix = Localize("issue_report_export_groupby"),
					IsGrouping = true,
					SelectedFilterText = Localize($"{item.Value.GetType().Name}_{Enum.GetName(item.Value.GetType(), item.Value)}"),
					SelectedFilterId = item.Key
				};

				WorkflowFilters?.Add(workflowGroupByFilterViewModel);
			}
			else
			{
				GroupBy = WorkflowGroupBy.None;
			}

			// Set after GroupBy, so it follows the grouping actually applied.
			HasGroupingFilter = GroupBy != WorkflowGroupBy.None;
		}

		void ClearGroupByFilter()
		{
			GroupBy = WorkflowGroupBy.None;
			if (SelectedGroupBy is not null)
			{
				SelectedGroupBy.Selected = false;
			}
			// Changing Selected on the same item leaves the reference unchanged, so the property
			// is raised by hand for the view to re-read it.
			RaisePropertyChanged(nameof(SelectedGroupBy));
		}

		async Task ExportListInXls()
		{
			// Builds the request from the current selections and shows a success or an error alert
			// depending on the service's result.
			var workflowFilters = GetExportParameters();

			if(await _workflowService.GenerateXlsExport(ProjectId, _workflowTypeId, workflowFilters))
			{
				await AsyncAlert.ShowSystem(string.Format(Localize("workflow_export_xls_title"), LocalizedTitleSingular), Localize("daily_report_export_details_message"), Localize("ok"));
				
			}
			else
			{
				await AsyncAlert.ShowSystem(string.Format(Localize("workflow_export_xls_title"), LocalizedTitleSingular), Localize("error_generating_xls"), Localize("ok"));
			}
		}

		/// <summary>
		/// Turns the selected panel values and the search text into the export request. List types
		/// become id arrays that skip values without a ValueId; range types take the first selected
		/// value, with TextAbove as the lower bound and TextBelow as the upper one, as in
		/// IsBetween.
		/// </summary>
		private WorkflowListFilters GetExportParameters()
		{
			var selectedFilterValues = _workflowFilterService.WorkflowFilterValues?
				.Where(w => w.Selected)
				.ToArray();

			List<ProjectWorkflowStatusType> workflowStatusType = new List<ProjectWorkflowStatusType>();

			var workflowFilters = new WorkflowListFilters
			{
				Search = FilterText,
				ProjectUserAssigneeIds = selectedFilterValues
					.Where(w => w.FilterType == WorkflowFilterType.AssignedUsersAndGroups && w.ValueId.HasValue)
					.Select(a => a.ValueId.Value).ToArray(),

				ProjectWorkflowStatusId = selectedFilterValues
				.Where(w => w.FilterType == WorkflowFilterType.Status && w.ValueId.HasValue)
				.Select(a => a.ValueId.Value).ToArray(),

				ProjectWorkflowPriorityId = selectedFilterValues
				.Where(w => w.FilterType == WorkflowFilterType.Priority && w.ValueId.HasValue)
				.Select(a => a.ValueId.Value).ToArray(),

				DisciplineIds = selectedFilterValues
				.Where(w => w.FilterType == WorkflowFilterType.Discipline && w.ValueId.HasValue)
				.Select(a => a.ValueId.Value).ToArray(),

				CostImpactHigherThan = selectedFilterValues
					.FirstOrDefault(w => w.FilterType == WorkflowFilterType.CostIncrease)
					?.TextAbove?.ToString(),

				CostImpactLowerThan = selectedFilterValues
					.FirstOrDefault(w => w.FilterType == WorkflowFilterType.CostIncrease)
					?.TextBelow?.ToString(),

				ScheduleImpactHigherThan = selectedFilterValues
					.FirstOrDefault(w => w.FilterType == WorkflowFilterType.ScheduleIncrease)
					?.TextAbove?.ToString(),

				ScheduleImpactLowerThan = selectedFilterValues
					.FirstOrDefault(w => w.FilterType == WorkflowFilterType.ScheduleIncrease)
					?.TextBelow?.ToString(),

				ProjectUserRaisedById = selectedFilterValues
					.Where(w => w.FilterType == WorkflowFilterType.RaisedBy && w.ValueId.HasValue)
					.Select(a => a.ValueId.Value).ToArray()
			};

			// Closure selections start the list of status types; the OverDue case below may add
			// more.
			if (selectedFilterValues.Any(w => w.FilterType == WorkflowFilterType.DatesClosure)) 
			{

				workflowStatusType = selectedFilterValues
						.Where(w => w.FilterType == WorkflowFilterType.DatesClosure)
						.Select(a => a.WorkflowStatusType).ToList();
			}

			// Dates use the local date at midnight, as in RefreshItems.
			var today = DateTimeOffset.Now.Date;

			var dueDateFilters = selectedFilterValues.Where(w => w.FilterType == WorkflowFilterType.DueDates);

			// Each due-date selection sets its own fields, and a later one overwrites fields set
			// by an earlier one. For the 10th, NextThreeDays sends DateRequiredAfter as the 10th
			// and DateRequiredBefore as the 13th.
			foreach (var filterValue in dueDateFilters)
			{
				switch (filterValue.DueDateFilters)
				{
					// OverDue limits the request to dates before today and adds the Open and
					// InReview status types, each only once.
					case DueDateFilters.OverDue:
						workflowFilters.DateRequiredBefore = today;
						if (!workflowStatusType.Contains(ProjectWorkflowStatusType.Open))
							workflowStatusType.Add(ProjectWorkflowStatusType.Open);
						if (!workflowStatusType.Contains(ProjectWorkflowStatusType.InReview))
							workflowStatusType.Add(ProjectWorkflowStatusType.InReview);
						break;
					case DueDateFilters.Today:
						workflowFilters.DateRequired = today;
						break;
					case DueDateFilters.Tomorrow:
						workflowFilters.DateRequired = today.AddDays(1);
						break;
					case DueDateFilters.NextThreeDays:
						workflowFilters.DateRequiredBefore = today.AddDays(3);
						workflowFilters.DateRequiredAfter = today;
						break;
					case DueDateFilters.NextSevenDays:
						workflowFilters.DateRequiredBefore = today.AddDays(7);
						workflowFilters.DateRequiredAfter = today;
						break;
					case DueDateFilters.NextFourteenDays:
						workflowFilters.DateRequiredBefore = today.AddDays(14);
						workflowFilters.DateRequiredAfter = today;
						break;
					case DueDateFilters.LastSevenDays:
						workflowFilters.DateRequiredBefore = today;
						workflowFilters.DateRequiredAfter = today.AddDays(-7);
						break;
					case DueDateFilters.LastFourteenDays:
						workflowFilters.DateRequiredBefore = today;
						workflowFilters.DateRequiredAfter = today.AddDays(-14);
						break;
					default:
						workflowFilters.DateRequired = null;
						workflowFilters.DateRequiredBefore = null;
						workflowFilters.DateRequiredAfter = null;
						break;
				}
			}

			// Opened and closed dates follow the same pattern, each with its own fields.
			var datesOpened = selectedFilterValues.Where(w => w.FilterType == WorkflowFilterType.DatesOpened);

			foreach (var filterValue in datesOpened)
			{
				switch (filterValue.DateFilters)
				{
					case DateFilters.Today:
						workflowFilters.DateOpened = today;
						break;
					case DateFilters.LastSevenDays:
						workflowFilters.DateOpenedBefore = today;
						workflowFilters.DateOpenedAfter = today.AddDays(-7);
						break;
					case DateFilters.LastFourteenDays:
						workflowFilters.DateOpenedBefore = today;
						workflowFilters.DateOpenedAfter = today.AddDays(-14);
						break;
					default:
						workflowFilters.DateOpened = null;
						workflowFilters.DateOpenedBefore = null;
						workflowFilters.DateOpenedAfter = null;
						break;
				}
			}

			var datesClosed = selectedFilterValues.Where(w => w.FilterType == WorkflowFilterType.DatesClosed);

			foreach (var filterValue in datesClosed)
			{
				switch (filterValue.DateFilters)
				{
					case DateFilters.Today:
						workflowFilters.DateClosed = today;
						break;
					case DateFilters.LastSevenDays:
						workflowFilters.DateClosedBefore = today;
						workflowFilters.DateClosedAfter = today.AddDays(-7);
						break;
					case DateFilters.LastFourteenDays:
						workflowFilters.DateClosedBefore = today;
						workflowFilters.DateClosedAfter = today.AddDays(-14);
						break;
					default:
						workflowFilters.DateClosed = null;
						workflowFilters.DateClosedBefore = null;
						workflowFilters.DateClosedAfter = null;
						break;
				}
			}

			// Assigned last, because the OverDue case may add status types after the closure ones.
			workflowFilters.ProjectWorkflowStatusType = workflowStatusType.ToArray();

			return workflowFilters;
		}

		/// <summary>
		/// Hides the banner and saves False under the per-project key that Initialize reads, where
		/// a missing value means the banner is shown.
		/// </summary>
		void CloseBanner()
		{
			ShouldShowMoreWorkflowsBanner = false;
			AccountService.SetSetting(
				$"{ProjectId}_moreWorkflowsBanner",
				ShouldShowMoreWorkflowsBanner.ToString());
		}
	}
}
