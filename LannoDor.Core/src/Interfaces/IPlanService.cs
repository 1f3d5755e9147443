/*
 * Declares one call that builds a PlanBoard for a project from a start Monday and a week count.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Core.Models.Plan;

namespace LannoDor.Core.Interfaces
{
    public interface IPlanService
    {
        Task<PlanBoard> GetWeeks(Guid projectId, DateTime firstMonday, int weekCount);
    }
}
