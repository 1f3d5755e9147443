using System;
using System.Collections.Generic;

namespace LannoDor.Core.Models.Plan
{
    /// <summary>
    /// One week of the plan, Monday to Sunday, with the tasks that touch it.
    /// </summary>
    public class PlanWeek
    {
        public DateTime WeekStart { get; set; }

        public DateTime WeekEnd => WeekStart.AddDays(6);

        public List<PlanTask> Tasks { get; set; } = new List<PlanTask>();
    }
}
