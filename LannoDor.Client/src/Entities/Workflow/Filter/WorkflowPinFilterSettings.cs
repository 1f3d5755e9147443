/*
 * Filter choices as arrays of ids or status types, plus nullable date filters and decimal bounds.
 */
namespace LannoDor.Client.Entities.Workflow.Filter
{
    /// <summary>
    /// The workflow pin filters a user set in a project; kept in ProjectSettings.
    /// </summary>
    public class WorkflowPinFilterSettings
    {
        public bool HideAllWorkflowPins { get; set; }

        public Guid[] SelectedWorkflowTypes { get; set; }

        public ProjectWorkflowStatusType[] SelectedStatusTypes { get; set; }

        public Guid[] SelectedAssignees { get; set; }

        public Guid[] SelectedDisciplines { get; set; }

        public Guid[] SelectedRaisedBy { get; set; }

        /// <summary>
        /// Nullable, so that no choice is told apart from OverDue, the zero value.
        /// </summary>
        public DueDateFilters? SelectedDueDateFilter { get; set; }

        /// <summary>
        /// Nullable for the same reason: Select is the zero value.
        /// </summary>
        public DateFilters? SelectedOpenedDateFilter { get; set; }

        public DateFilters? SelectedClosedDateFilter { get; set; }

        /// <summary>
        /// Above and below bounds use decimal, like Workflow's CostImpact and ScheduleImpact.
        /// </summary>
        public decimal? CostImpactAbove { get; set; }

        public decimal? CostImpactBelow { get; set; }

        public decimal? ScheduleImpactAbove { get; set; }

        public decimal? ScheduleImpactBelow { get; set; }
    }
}
