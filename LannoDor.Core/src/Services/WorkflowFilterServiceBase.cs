/*
 * Keeps workflow filter fields and their selectable values in the user's database for one project
 * and workflow type, and exposes them as two observable lists for views. SetupFilters drives the
 * flow: it resolves the workflow type, has the subclass supply the fields, builds the values for
 * those fields, then replaces both lists. The Init*Values helpers share one values list that
 * subclasses pass in, inserting missing rows through the repository and appending them so later
 * steps see them. UpdateFilters and ResetFilters here write selection state to the database only
 * and leave the observable lists as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Localization;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Client.Interfaces;

namespace LannoDor.Core.Services
{
	public abstract class WorkflowFilterServiceBase
	{
		protected IAccountService AccountService { get; }
		protected IProjectService ProjectService { get; }
		protected IWorkflowService WorkflowService { get; }
		protected readonly IDatabaseService _db;
		protected readonly IMvxLanguageBinder _languageBinder;
		protected readonly IFeatureService FeatureService;

		public WorkflowFilterServiceBase(IDatabaseService db, IAccountService accountService, IProjectService projectService, IWorkflowService workflowService, IMvxLanguageBinder languageBinder, IFeatureService featureService)
		{
			_db = db;
			AccountService = accountService;
			ProjectService = projectService;
			WorkflowService = workflowService;
			_languageBinder = languageBinder;
			FeatureService = featureService;
		}

		/// <summary>
		/// Both lists are refilled wholesale by SetupFilters; items are never patched one by one in
		/// this class.
		/// </summary>
		public ObservableList<WorkflowFilterItemViewModel> WorkflowFilters { get; } = new ObservableList<WorkflowFilterItemViewModel>();
		public ObservableList<WorkflowFilterValuesViewModel> WorkflowFilterValues { get; } = new ObservableList<WorkflowFilterValuesViewModel>();

		/// <summary>
		/// Subclasses return the fields for the given project and type, typically creating any
		/// missing ones with CreateFilter on the same connection.
		/// </summary>
		protected abstract Task<WorkflowFilterField[]> InitWorkflowFilters(IDatabaseConnection db, Guid projectId, Guid workflowTypeId);

		public async Task SetupFilters(Guid projectId, Guid workflowTypeId)
		{
			var db = await _db.GetUserDatabase(AccountService.Account, true);
			var workflowTypes = await WorkflowService.GetTypes(projectId);
			// Set before InitWorkflowFilters runs so subclasses can read it there; it stays null
			// when the id is not among the project's types.
			WorkflowType = workflowTypes.FirstOrDefault(l => l.Id == workflowTypeId);
			var fields = await InitWorkflowFilters(db, projectId, workflowTypeId);
			// Values are built from the fields just returned, so a field missing from that array
			// gets no values.
			var values = await InitWorkflowFilterValues(db, projectId, workflowTypeId, fields);
			// Both lists are replaced only after all database work has finished.
			WorkflowFilters.ReplaceAll(GetWorkflowFiltersViewModel(fields));
			WorkflowFilterValues.ReplaceAll(GetWorkflowFilterValuesViewModel(values));
		}

		/// <param name="valueId"><see cref="WorkflowFilterValue.Id"/></param>
		public async Task UpdateFilters(Guid valueId, bool selected, decimal? above = null, decimal? below = null)
		{
			// Selected, Above and Below are all overwritten, so calling with only the selected
			// flag clears any stored range.
			var db = await _db.GetUserDatabase(AccountService.Account, true);
			var valuesRepo = await db.GetRepository<WorkflowFilterValue>();
			var value = await valuesRepo.Get(valueId);
			value.Selected = selected;
			value.Above = above;
			value.Below = below;
			await valuesRepo.Update(value);
		}

		public virtual async Task ResetFilters(Guid projectId, Guid workflowTypeId)
		{
			var db = await _db.GetUserDatabase(AccountService.Account, true);
			var valuesRepo = await db.GetRepository<WorkflowFilterValue>();
			// Only rows currently selected are loaded; each is cleared and saved one at a time.
			var values = await valuesRepo.List(v => v.ProjectId == projectId && v.WorkflowTypeId == workflowTypeId && v.Selected);
			foreach (var value in values)
			{
				value.Selected = false;
				value.Above = null;
				value.Below = null;
				await valuesRepo.Update(value);
			}
		}

		protected string Localize(string key) => _languageBinder.GetText(key);

		/// <summary>
		/// Assigned by SetupFilters and read by subclasses while they build fields and values.
		/// </summary>
		protected WorkflowType WorkflowType;

		protected virtual async Task<WorkflowFilterValue[]> InitWorkflowFilterValues(IDatabaseConnection db, Guid projectId, Guid workflowTypeId, WorkflowFilterField[] fields)
		{
			// With this default no values are built and WorkflowFilterValues ends up empty.
			return await Task.FromResult(System.Array.Empty<WorkflowFilterValue>());
		}

		protected List<WorkflowFilterItemViewModel> GetWorkflowFiltersViewModel(WorkflowFilterField[] fields)
		{
			// Field titles are localization keys, and every item starts out showing the localized
			// "all" label as its value.
			return fields.Select(field => new WorkflowFilterItemViewModel
			{
				FilterId = field.Id,
				FilterType = field.FilterType,
				Name = Localize(field.Title),
				AllFilterLabel = Localize("workflow_filter_all"),
				Value = Localize("workflow_filter_all"),
				Selected = field.Selected
			}).ToList();
		}

		protected List<WorkflowFilterValuesViewModel> GetWorkflowFilterValuesViewModel(WorkflowFilterValue[] values)
		{
			// Titles come through the virtual GetValueTitle, and Above and Below map to TextAbove
			// and TextBelow.
			return values.Select(filterValue => new WorkflowFilterValuesViewModel
			{
				Id = filterValue.Id,
				FieldId = filterValue.FieldId,
				Field = filterValue.Field,
				ValueId = filterValue.ValueId,
				Acronym = filterValue?.Acronym,
				HasAcronym = filterValue?.Acronym != null,
				Title = GetValueTitle(filterValue),
				Color = filterValue.Color,
				BorderColor = filterValue.BorderColor,
				IsCurrentUser = filterValue.IsCurrentUser,
				IsSwitch = filterValue.IsSwitch,
				IsText = filterValue.IsText,
				FilterType = filterValue.FilterType,
				DueDateFilters = filterValue.DueDateFilters,
				DateFilters = filterValue.DateFilters,
				WorkflowStatusType = filterValue.WorkflowStatusType,
				Selected = filterValue.Selected,
				TextAbove = filterValue.Above,
				TextBelow = filterValue.Below

			}).ToList();
		}

		protected virtual string GetValueTitle(WorkflowFilterValue value) => value.Title;

		protected async Task InitBoolValues(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
		{
			// When a value for this field exists, only its title is refreshed, in the list and not
			// in the repository; otherwise a single switch value is created.
			if (values.Any(v => v.FieldId == field.Id))
			{
				// Update title
				var currentField = values.First(v => v.FieldId == field.Id);
				currentField.Title = Localize(field.Title);
				return;
			}

			var value = CreateFilterValue(field, Localize(field.Title));
			value.IsSwitch = true;
			await repo.InsertOrUpdate(value);
			values.Add(value);
		}

		protected async Task InitUserValues(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field, bool includeDisabledUsers = false)
		{
			// Users with blank names are dropped, and the rest are sorted by full name.
			var users = (from u in
						 await ProjectService.GetUsers(field.ProjectId, false, includeDisabledUsers, false)
						 where !string.IsNullOrWhiteSpace(u.FullName)
						 orderby u.FullName
						 select u
						).ToArray();
			// When disabled users are excluded, users with no project role are also dropped.
			if (!includeDisabledUsers) users = users.Where(u => u.ProjectRole > Client.Entities.ProjectRole.None).ToArray();

			var currentUsers = values.Where(v => v.FieldId == field.Id).ToArray();

			// Remove
			var currentUsersToRemove = GetValueItemsToRemove(users, u => field.FilterType == WorkflowFilterType.ExecutorUser ? u.UserId : u.UserProjectRelationId, currentUsers);
			foreach (var currentUser in currentUsersToRemove)
			{
				await repo.Delete(currentUser);
				values.Remove(currentUser);
			}

			var usersToAdd = GetValueItemsToAdd(users, u => field.FilterType == WorkflowFilterType.ExecutorUser ? u.UserId : u.UserProjectRelationId, currentUsers);
			foreach (var user in usersToAdd)
			{
				var userId = field.FilterType == WorkflowFilterType.ExecutorUser ? user.UserId : user.UserProjectRelationId;
				var value = CreateFilterValue(field, user.FullName, user.ToInitials(), userId);
				// Compared by UserId whatever key the field uses.
				value.IsCurrentUser = user.UserId == AccountService.Account.Id;
				await repo.InsertOrUpdate(value);
				values.Add(value);
			}
		}

		protected async Task InitDateValues(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
		{
			// The whole set is created once; later calls skip the field entirely.
			if (values.Any(v => v.FieldId == field.Id))
			{
				return;
			}

			// One switch value per enum member, titled "<enum type name>_<member name>" and stored
			// as that raw key. Indexing the first member assumes the enum is not empty.
			var dateFilters = Enum.GetValues(typeof(DateFilters)).Cast<DateFilters>().ToArray();
			var enumType = dateFilters[0].GetType();
			foreach (var dateFilter in dateFilters)
			{
				var enumString = Enum.GetName(enumType, dateFilter);
				var value = CreateFilterValue(field, $"{enumType.Name}_{enumString}");
				value.IsSwitch = true;
				value.DateFilters = dateFilter;
				await repo.InsertOrUpdate(value);
				values.Add(value);
			}
		}

		protected async Task InitDueDateValues(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
		{
			// As with date filters, values are created only on the first call for the field.
			if (values.Any(v => v.FieldId == field.Id))
			{
				return;
			}

			var dueDateFilters = Enum.GetValues(typeof(DueDateFilters)).Cast<DueDateFilters>().ToArray();
			var enumType = dueDateFilters[0].GetType();
			foreach (var dueDateFilter in dueDateFilters)
			{
				var enumString = Enum.GetName(enumType, dueDateFilter);
				var value = CreateFilterValue(field, $"{enumType.Name}_{enumString}");
				value.IsSwitch = true;
				value.DueDateFilters = dueDateFilter;
				await repo.InsertOrUpdate(value);
				values.Add(value);
			}
		}

		protected async Task InitTextValues(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
		{
			if (values.Any(v => v.FieldId == field.Id))
			{
				return;
			}

			// A single free-text value with no title marks the field as a text filter.
			var value = CreateFilterValue(field, null);
			value.IsText = true;
			await repo.InsertOrUpdate(value);
			values.Add(value);
		}

		protected async Task<WorkflowFilterField> CreateFilter(
			IRepository<WorkflowFilterField> repo, Guid projectId, Guid workflowTypeId, WorkflowFilterType filterType, string title, int order, string fieldName = default)
		{
			// Each call makes a new id and saves the field before returning it; the title is kept
			// as a key and localized later.
			var field = new WorkflowFilterField
			{
				Id = Guid.NewGuid(),
				ProjectId = projectId,
				WorkflowTypeId = workflowTypeId,
				FilterType = filterType,
				Title = title,
				Order = order,
				Selected = false,
				Field = fieldName
			};
			await repo.InsertOrUpdate(field);
			return field;
		}

		protected static WorkflowFilterValue CreateFilterValue(WorkflowFilterField filterField, string title, string acronym = null, Guid? valueId = null, string color = null, string borderColor = null)
		{
			// Project, type, field id, field name and filter type are copied from the field. The
			// acronym is uppercased, and nothing is saved here.
			return new WorkflowFilterValue
			{
				Id = Guid.NewGuid(),
				ProjectId = filterField.ProjectId,
				WorkflowTypeId = filterField.WorkflowTypeId,
				FieldId = filterField.Id,
				ValueId = valueId,
				Title = title,
				Acronym = acronym?.ToUpper(),
				Color = color,
				BorderColor = borderColor,
				FilterType = filterField.FilterType,
				Selected = false,
				Field = filterField.Field
			};
		}

		protected WorkflowFilterValue[] GetValueItemsToRemove<T>(T[] sourceItems, Func<T, Guid> sourceItemSelector, WorkflowFilterValue[] currentItems) where T : IKeyEntity
		{
			// Example: source keys {A, B} and current ValueIds {B, C} give C to remove. Values
			// without a ValueId are never returned.
			var sourceItemIds = sourceItems.Select(sourceItemSelector).ToArray();
			var currentUserIds = currentItems.Where(i => i.ValueId.HasValue).Select(i => i.ValueId.Value).ToArray();
			var currentItemIdsToRemove = currentUserIds.Except(sourceItemIds).ToArray();
			return currentItems.Where(u => currentItemIdsToRemove.Contains(u.ValueId.Value)).ToArray();
		}

		protected T[] GetValueItemsToAdd<T>(T[] sourceItems, Func<T, Guid> sourceItemSelector, WorkflowFilterValue[] currentItems) where T : IKeyEntity
		{
			// ToDictionary throws if two source items share a key. Example: source keys {A, B} and
			// current ValueIds {B, C} give item A to add.
			var items = sourceItems.ToDictionary(sourceItemSelector);
			var currentItemIds = currentItems.Where(i => i.ValueId.HasValue).Select(i => i.ValueId.Value).ToArray();
			var itemIdsToAdd = items.Keys.Except(currentItemIds).ToArray();
			return itemIdsToAdd.Select(key => items[key]).ToArray();
		}
	}
}
