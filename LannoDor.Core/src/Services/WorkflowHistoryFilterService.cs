/*
 * Seeds and clears the stored filter options for workflow history, working only with the User and
 * Bool filter types for one project and workflow type. InitWorkflowFilters loads the existing
 * filter fields, creates any expected field that is missing, and returns the fields sorted by
 * their order value. InitWorkflowFilterValues takes those fields as input, so the fields must be
 * built first, and then prepares stored values for each field. ResetFilters clears the selection
 * on stored values of the same two types. All reads and writes go through repositories obtained
 * from a database connection.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Localization;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
  public class WorkflowHistoryFilterService : WorkflowFilterServiceBase, IWorkflowHistoryFilterService
  {
    /// <summary>
    /// Holds no state of its own; every dependency is forwarded to the base class, which supplies
    /// _db, AccountService and the helper methods used below.
    /// </summary>
    public WorkflowHistoryFilterService(IDatabaseService db,
      IAccountService accountService,
      IProjectService projectService,
      IWorkflowService workflowService, 
      IMvxLanguageBinder languageBinder,
      IFeatureService featureService) : base(db, accountService, projectService, workflowService, languageBinder, featureService)
    {

    }

    /// <summary>
    /// Deselects every selected User or Bool filter value for this project and workflow type, so
    /// later views start without those filters applied. The field definitions are left unchanged,
    /// and values of any other filter type stay selected.
    /// </summary>
    public override async Task ResetFilters(Guid projectId, Guid workflowTypeId)
    {
      // Opens the current account's user database; the meaning of the true argument is defined by
      // GetUserDatabase, not here.
      var db = await _db.GetUserDatabase(AccountService.Account, true);

      var valuesRepo = await db.GetRepository<WorkflowFilterValue>();

      // Only values that are currently selected are fetched, so the number of writes equals the
      // number of active filters; an empty result means nothing is written.
      var values = await valuesRepo.List(v => v.ProjectId == projectId && v.WorkflowTypeId == workflowTypeId && v.Selected && (v.FilterType == WorkflowFilterType.User || v.FilterType == WorkflowFilterType.Bool));

      foreach (var value in values)
      {
        value.Selected = false;

        // Each value is saved in its own call, so a failure partway through leaves the earlier
        // values already deselected.
        await valuesRepo.Update(value);
      }


    }

    /// <summary>
    /// Each expected filter is identified by its filter type plus its localisation title, and is
    /// paired with a creator that builds it through CreateFilter. Fields already stored for this
    /// project and workflow type come from the List query above.
    /// </summary>
    protected override async Task<WorkflowFilterField[]> InitWorkflowFilters(IDatabaseConnection db, Guid projectId, Guid workflowTypeId)
    {
      var repo = await db.GetRepository<WorkflowFilterField>();

      var fields = await repo.List(f => f.ProjectId == projectId && f.WorkflowTypeId == workflowTypeId && (f.FilterType == WorkflowFilterType.User || f.FilterType == WorkflowFilterType.Bool)).ConfigureAwait(false);

      // The changed-by filter is the only User filter here: it gets order 1 so it sorts first, and
      // it passes null in the last argument, where every Bool filter passes the name of the
      // history field it covers.
      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.User && f.Title == "workflowhistoryfieldfilter_changedby", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.User, "workflowhistoryfieldfilter_changedby", 1, null)
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_title", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_title", 10, "Name")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_number", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_number", 20, "Number")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_refnumber", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_refnumber", 30, "Reference")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_assignees", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_assignees", 40, "ProjectUserAssigneeIds")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_duedate", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_duedate", 50, "DateRequired")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_status", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_status", 60, "ProjectWorkflowStatusId")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_description", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_description", 80, "Description")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_moreinformation", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_moreinformation", 90, "MoreInformation")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_resolution", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_resolution", 100, "Resolution")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_raisedby", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_raisedby", 120, "UserRaisedByName")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflow_opened_date", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflow_opened_date", 150, "DateOpened")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflow_closed_date", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflow_closed_date", 160, "DateClosed")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_comments", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_comments", 170, "Comment")
      );

      // One Bool filter can cover several fields: the join produces "Photo,Photo Notes,Photo
      // Name", a single comma-separated string. The document and configuration filters below are
      // built the same way.
      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_photos", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_photos", 180, string.Join(",", "Photo", "Photo Notes", "Photo Name"))
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_projectdocuments", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_projectdocuments", 190, string.Join(",", "Document", "Document Notes"))
      );

      // Attachments and pins use orders 195 and 197 so they sort between project documents (190)
      // and workflow configuration (200) without renumbering the other filters.
      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_attachments", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_attachments", 195, "File")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_pins", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_pins", 197, "Pin")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_workflowconfiguration", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_workflowconfiguration", 200, string.Join(",", "ProjectWorkflowType.Prefix", "ProjectWorkflowType.NameSingular", "ProjectWorkflowType.NamePlural", "ProjectWorkflowPriority.Name", "ProjectWorkflowStatus.Name", "Discipline Name"))
      );

      // Disciplines (110) and priority (70) are declared after configuration, but the final sort
      // places priority between status (60) and description (80), and disciplines between
      // resolution (100) and raised by (120).
      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_disciplines", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_disciplines", 110, "DisciplineIds")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_priority", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_priority", 70, "ProjectWorkflowPriorityId")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_costimpact", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_costimpact", 130, "CostImpact")
      );

      await fields.AddIfNotExists(f => f.FilterType == WorkflowFilterType.Bool && f.Title == "workflowhistoryfieldfilter_scheduleimpact", async () =>
        await CreateFilter(repo, projectId, workflowTypeId, WorkflowFilterType.Bool, "workflowhistoryfieldfilter_scheduleimpact", 140, "ScheduleImpact")
      );

      // The position in the final list comes only from Order, not from the order of the calls
      // above, so a new filter must be given an Order value that places it correctly.
      return [.. fields.OrderBy(f => f.Order)];
    }

    /// <summary>
    /// Prepares stored values for the given fields, working from the values already saved for this
    /// project and workflow type.
    /// </summary>
    protected override async Task<WorkflowFilterValue[]> InitWorkflowFilterValues(IDatabaseConnection db, Guid projectId, Guid workflowTypeId, WorkflowFilterField[] fields)
    {
      var repo = await db.GetRepository<WorkflowFilterValue>();

      // One query loads the existing values of both types up front, so each helper below can check
      // what is already stored without reading the database again.
      var values = await repo.List(v => v.ProjectId == projectId && v.WorkflowTypeId == workflowTypeId && (v.FilterType == WorkflowFilterType.User || v.FilterType == WorkflowFilterType.Bool || v.FilterType == WorkflowFilterType.User));

      // Each field is handled according to its filter type; a field of any other type is skipped
      // and gets no values.
      foreach (var field in fields)
      {
        if (field.FilterType == WorkflowFilterType.User)
        {
          // User fields are handled by InitUserValues; the meaning of its final true argument is
          // defined in the base class.
          await InitUserValues(repo, values, field, true);
        }
        else if (field.FilterType == WorkflowFilterType.Bool)
        {
          await InitBoolValues(repo, values, field);
        }
      }

      // The array is built from the values collection only after every field has been processed,
      // so any entries the helpers added to that collection are included in the result.
      return [.. values];
    }
  }
}
