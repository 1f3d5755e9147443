using System;
using System.Collections.Generic;

namespace LannoDor.Core.Models.Plan
{
    /// <summary>
    /// The weeks of a project's plan with its planned and projected dates.
    /// </summary>
    public class PlanBoard
    {
        public List<PlanWeek> Weeks { get; set; } = new List<PlanWeek>();

        public bool HasTasks { get; set; }

        public DateTime? ProjectedEnd { get; set; }

        public DateTime? PlannedStart { get; set; }

        public DateTime? PlannedEnd { get; set; }

        /// <summary>
        /// Late when the tasks are projected to end after the planned end.
        /// </summary>
        public bool IsLate => ProjectedEnd.HasValue && PlannedEnd.HasValue && ProjectedEnd.Value > PlannedEnd.Value;
    }
}
