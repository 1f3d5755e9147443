using System;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.ViewModels.Annotations
{
    /// <summary>
    /// What a workflow pin shows of its workflow (number, status colours, icon) and what the pin
    /// filters read (type, status, people, dates, impacts).
    /// </summary>
    public class WorkflowPinInfo
    {
        public Guid WorkflowId { get; set; }

        public string WorkflowNumber { get; set; }

        public string WorkflowStatusColor { get; set; }

        public string WorkflowStatusBorderColor { get; set; }

        public string WorkflowIconName { get; set; }

        public string WorkflowTypeName { get; set; }

        public Guid? WorkflowTypeId { get; set; }

        public Guid? WorkflowStatusId { get; set; }

        public ProjectWorkflowStatusType? WorkflowStatusType { get; set; }

        public Guid[] AssigneeIds { get; set; }

        public Guid? RaisedById { get; set; }

        public DateTimeOffset? DueDate { get; set; }

        public Guid[] DisciplineIds { get; set; }

        public decimal? CostImpact { get; set; }

        public decimal? ScheduleImpact { get; set; }

        public DateTimeOffset? OpenedDate { get; set; }

        public DateTimeOffset? ClosedDate { get; set; }
    }
}
