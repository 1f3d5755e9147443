/*
 * Criteria for listing workflows. Each date comes as an exact value with After and Before bounds,
 * and each id criterion is an array, so several choices fit one field. Every member is nullable
 * and stays null when unset.
 */
namespace LannoDor.Client.Entities.Workflow;

public class WorkflowListFilters
{
    /// <summary>
    /// These bounds are text, unlike the decimal CostImpact and ScheduleImpact on Workflow.
    /// </summary>
    public string CostImpactHigherThan { get; set; }

    public string CostImpactLowerThan { get; set; }

    /// <summary>
    /// Plain DateTime, while Workflow keeps its dates as DateTimeOffset.
    /// </summary>
    public DateTime? DateClosed { get; set; }

    public DateTime? DateClosedAfter { get; set; }

    public DateTime? DateClosedBefore { get; set; }

    public DateTime? DateOpened { get; set; }

    public DateTime? DateOpenedAfter { get; set; }

    public DateTime? DateOpenedBefore { get; set; }

    public DateTime? DateRequired { get; set; }

    public DateTime? DateRequiredAfter { get; set; }

    public DateTime? DateRequiredBefore { get; set; }

    public Guid[] DisciplineIds { get; set; }

    public Guid[] ProjectUserAssigneeIds { get; set; }

    public Guid[] ProjectUserRaisedById { get; set; }

    public Guid[] ProjectWorkflowPriorityId { get; set; }

    public Guid[] ProjectWorkflowStatusId { get; set; }

    public ProjectWorkflowStatusType[] ProjectWorkflowStatusType { get; set; }

    public string ScheduleImpactHigherThan { get; set; }

    public string ScheduleImpactLowerThan { get; set; }

    public string Search { get; set; }
}
