/*
 * Creates, stores and keeps current the filter fields and filter values for one project's workflow
 * type. InitWorkflowFilters loads the stored fields, creates and saves any of eleven standard
 * field types that are missing, and returns them sorted by Order. InitWorkflowFilterValues works
 * from those fields' Ids and types, so it needs them first. For each field it brings the stored
 * values in line with current statuses, priorities, disciplines, users or dates, changing the
 * database and the in-memory list together. Some value titles are localization keys, and
 * GetValueTitle translates only those.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Localization;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Database;

namespace LannoDor.Core.Services
{
    public class WorkflowFilterService : WorkflowFilterServiceBase, IWorkflowFilterService
    {
        private readonly IFeatureService _featureService;

        public WorkflowFilterService(IDatabaseService db,
            IAccountService accountService,
            IProjectService projectService,
            IWorkflowService workflowService,
            IMvxLanguageBinder languageBinder,
            IFeatureService featureService) : base(db, accountService, projectService, workflowService, languageBinder, featureService)
        {
            _featureService = featureService;
        }

        /// <summary>
        /// Progress and DueDays fields are excluded from the query and are never added here, so
        /// they never appear in the result.
        /// </summary>
        protected override async Task<WorkflowFilterField[]> InitWorkflowFilters(IDatabaseConnection db, Guid projectId, Guid workflowTypeId)
        {
            var repo = await db.GetRepository<WorkflowFilterField>();
            var fields = await repo.List(f =>
                f.ProjectId == projectId &&
                f.WorkflowTypeId == workflowTypeId &&
                f.FilterType != WorkflowFilterType.Progress &&
                f.FilterType != WorkflowFilterType.DueDays).ConfigureAwait(false);

            // Each call names one filter type and a factory that builds and saves a field of that
            // type. The last argument is the display Order, spaced in steps of ten.
            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.StatusType,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.StatusType,
                    "workflow_filter_status_type",
                    10));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Statuses,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Statuses,
                    "workflow_filter_statuses",
                    20));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Assignees,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Assignees,
                    "workflow_filter_assignees",
                    40));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.DueDate,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.DueDate,
                    "workflow_due_date",
                    50));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.RaisedBy,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.RaisedBy,
                    "workflow_filter_raised_by",
                    70));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Opened,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Opened,
                    "workflow_opened_date",
                    100));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Closed,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Closed,
                    "workflow_closed_date",
                    110));

            // Priority is added eighth but has Order 30. Only the final sort places it between
            // Statuses (20) and Assignees (40).
            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Priority,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Priority,
                    "workflow_filter_priority",
                    30));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.Discipline,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.Discipline,
                    "workflow_add_info_discipline",
                    60));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.CostImpact,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.CostImpact,
                    "workflow_add_info_cost_impact",
                    80));

            await fields.AddIfNotExists(
                f => f.FilterType == WorkflowFilterType.ScheduleImpact,
                async () => await CreateFilter(
                    repo,
                    projectId,
                    workflowTypeId,
                    WorkflowFilterType.ScheduleImpact,
                    "workflow_add_info_schedule_impact",
                    90));

            // Sorting by Order makes the result independent of both the storage order and the
            // order of the calls above.
            return fields.OrderBy(f => f.Order).ToArray();
        }

        /// <summary>
        /// Builds a field with a new Guid and Selected false. It is persisted before returning, so
        /// the caller gets a field that already has a stored row.
        /// </summary>
        private async Task<WorkflowFilterField> CreateFilter(
            IRepository<WorkflowFilterField> repo,
            Guid projectId,
            Guid workflowTypeId,
            WorkflowFilterType filterType,
            string title,
            int order)
        {
            var field = new WorkflowFilterField
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                WorkflowTypeId = workflowTypeId,
                FilterType = filterType,
                Title = title,
                Order = order,
                Selected = false
            };
            await repo.InsertOrUpdate(field);
            return field;
        }

        /// <summary>
        /// Brings each field's stored values in line with their current source data. The returned
        /// array reflects every delete and insert made by the helpers.
        /// </summary>
        protected override async Task<WorkflowFilterValue[]> InitWorkflowFilterValues(
            IDatabaseConnection db,
            Guid projectId,
            Guid workflowTypeId,
            WorkflowFilterField[] fields)
        {
            var repo = await db.GetRepository<WorkflowFilterValue>();
            // Uses the same Progress/DueDays exclusion as the field query. The helpers below
            // remove from and add to this list in place, so it is the working state shared by all
            // of them.
            var values = await repo.List(v => v.ProjectId == projectId && v.WorkflowTypeId == workflowTypeId && v.FilterType != WorkflowFilterType.Progress && v.FilterType != WorkflowFilterType.DueDays);
            foreach (var field in fields)
            {
                // A field whose type has no case here keeps its stored values unchanged and gets
                // no new ones.
                switch (field.FilterType)
                {
                    case WorkflowFilterType.Assignees:
                    case WorkflowFilterType.RaisedBy:
                        // Assignees and RaisedBy share one user list, and disabled users are left
                        // out of both.
                        await InitUserValues(repo, values, field, includeDisabledUsers: false);
                        break;
                    case WorkflowFilterType.Statuses:
                        await InitStatuses(repo, values, field);
                        break;
                    case WorkflowFilterType.Discipline:
                        await InitDisciplines(repo, values, field);
                        break;
                    case WorkflowFilterType.Priority:
                        await InitPriorities(repo, values, field);
                        break;
                    case WorkflowFilterType.StatusType:
                        await InitStatusTypes(repo, values, field);
                        break;
                    case WorkflowFilterType.DueDate:
                        await InitDueDateValues(repo, values, field);
                        break;
                    case WorkflowFilterType.Opened:
                    case WorkflowFilterType.Closed:
                        await InitDateValues(repo, values, field);
                        break;
                    case WorkflowFilterType.CostImpact:
                    case WorkflowFilterType.ScheduleImpact:
                        await InitTextValues(repo, values, field);
                        break;
                }
            }

            return values.ToArray();
        }

        /// <summary>
        /// Matches stored values against the workflow's current statuses by status Id. It removes
        /// stale values, then adds missing ones, so a renamed status keeps its existing value and
        /// title.
        /// </summary>
        private async Task InitStatuses(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
        {
            var statuses = (await WorkflowService.GetStatuses(field.ProjectId, field.WorkflowTypeId))
                .OrderBy(s => s.Order).ToArray();

            // Values belong to a field through FieldId. This snapshot is taken before any
            // deletion, so the add step below compares against the original set.
            var currentStatuses = values.Where(v => v.FieldId == field.Id).ToArray();
            var statusesToRemove = GetValueItemsToRemove(statuses, u => u.Id, currentStatuses);
            foreach (var currentStatus in statusesToRemove)
            {
                // The row is deleted and the item is removed from the list together, so the
                // returned values never include a deleted row.
                await repo.Delete(currentStatus);
                values.Remove(currentStatus);
            }

            var statusesToAdd = GetValueItemsToAdd(statuses, u => u.Id, currentStatuses);
            foreach (var status in statusesToAdd)
            {
                // For a read-only workflow type the title becomes a localization key. For example,
                // "In Progress" becomes "workflow_status_in_progress". Otherwise the status name
                // is stored as it is. GetValueTitle relies on the same IsReadOnly check to decide
                // whether to localize.
                var title = WorkflowType.IsReadOnly ? "workflow_status_" + status.Name.ToLower().Replace(" ", "_") : status.Name;
                // The status Id and Color are carried on the value along with its title.
                var value = CreateFilterValue(field, title, null, status.Id, status.Color);
                await repo.InsertOrUpdate(value);
                values.Add(value);
            }
        }

        /// <summary>
        /// Unlike the other helpers this does no reconciliation. If any value already exists for
        /// the field, the method returns without changes, so enum members added later are not
        /// created for an existing field.
        /// </summary>
        private async Task InitStatusTypes(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
        {
            if (values.Any(v => v.FieldId == field.Id))
            {
                return;
            }

            var statusTypeFilters = Enum.GetValues(typeof(ProjectWorkflowStatusType)).Cast<ProjectWorkflowStatusType>().ToArray();
            // The enum type's own name becomes the title prefix.
            var enumType = statusTypeFilters[0].GetType();
            foreach (var statusTypeFilter in statusTypeFilters)
            {
                var enumString = Enum.GetName(enumType, statusTypeFilter);
                
                // For an enum member X the title is "ProjectWorkflowStatusType_X". The value is
                // matched by WorkflowStatusType instead of an Id.
                var value = CreateFilterValue(field, enumType.Name + "_" + enumString, null);
                value.IsSwitch = false;
                value.WorkflowStatusType = statusTypeFilter;
                await repo.InsertOrUpdate(value);
                values.Add(value);
            }
        }

        /// <summary>
        /// Follows the same remove-then-add reconciliation as InitStatuses, keyed by priority Id.
        /// The current priorities are sorted by Order, so new values are added in that order.
        /// </summary>
        private async Task InitPriorities(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
        {
            var priorities = (await WorkflowService.GetPriorities(field.ProjectId, field.WorkflowTypeId)).OrderBy(s => s.Order).ToArray();
            var currentPriorities = values.Where(v => v.FieldId == field.Id).ToArray();
            var prioritiesToRemove = GetValueItemsToRemove(priorities, u => u.Id, currentPriorities);
            foreach (var currentPriority in prioritiesToRemove)
            {
                await repo.Delete(currentPriority);
                values.Remove(currentPriority);
            }

            var prioritiesToAdd = GetValueItemsToAdd(priorities, u => u.Id, currentPriorities);
            foreach (var priority in prioritiesToAdd)
            {
                // For a read-only type, a priority named "High" gets the key
                // "workflow_priority_high". Otherwise it keeps its plain name.
                var title = WorkflowType.IsReadOnly ? "workflow_priority_" + priority.Name.ToLower().Replace(" ", "_") : priority.Name;
                var value = CreateFilterValue(field, title, null, priority.Id, priority.Color);
                await repo.InsertOrUpdate(value);
                values.Add(value);
            }
        }

        /// <summary>
        /// Disciplines come from the project alone, not the workflow type, so every workflow type
        /// in a project builds its values from the same list.
        /// </summary>
        private async Task InitDisciplines(IRepository<WorkflowFilterValue> repo, IList<WorkflowFilterValue> values, WorkflowFilterField field)
        {
            var disciplines = (await ProjectService.GetDisciplines(field.ProjectId)).OrderBy(s => s.Order).ToArray();
            var currentDisciplines = values.Where(v => v.FieldId == field.Id).ToArray();
            var disciplinesToRemove = GetValueItemsToRemove(disciplines, u => u.Id, currentDisciplines);
            foreach (var currentDiscipline in disciplinesToRemove)
            {
                await repo.Delete(currentDiscipline);
                values.Remove(currentDiscipline);
            }

            var disciplinesToAdd = GetValueItemsToAdd(disciplines, u => u.Id, currentDisciplines);
            foreach (var discipline in disciplinesToAdd)
            {
                // Discipline titles are always plain names, and no color is passed. GetValueTitle
                // never localizes them.
                var value = CreateFilterValue(field, discipline.Name, null, discipline.Id);
                await repo.InsertOrUpdate(value);
                values.Add(value);
            }
        }

        /// <summary>
        /// Localizes only the titles that were stored as keys: date, due date and status-type
        /// values always, statuses and priorities only for a read-only workflow type. Every other
        /// title is returned unchanged.
        /// </summary>
        protected override string GetValueTitle(WorkflowFilterValue value)
        {
            if (value.FilterType == WorkflowFilterType.Closed ||
                value.FilterType == WorkflowFilterType.Opened ||
                value.FilterType == WorkflowFilterType.DueDate ||
                value.FilterType == WorkflowFilterType.StatusType ||
                (value.FilterType == WorkflowFilterType.Statuses && WorkflowType.IsReadOnly) ||
                (value.FilterType == WorkflowFilterType.Priority && WorkflowType.IsReadOnly))
            {
                return Localize(value.Title);
            }

            return value.Title;
        }
    }
}
