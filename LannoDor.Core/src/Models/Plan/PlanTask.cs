using System;
using System.Collections.Generic;

namespace LannoDor.Core.Models.Plan
{
    /// <summary>
    /// A task or milestone as one week of the plan shows it.
    /// </summary>
    public class PlanTask
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string GroupPath { get; set; }

        public List<string> Crews { get; set; } = new List<string>();

        /// <summary>
        /// The task started in an earlier week.
        /// </summary>
        public bool IsContinued { get; set; }

        public bool IsMilestone { get; set; }
    }
}
