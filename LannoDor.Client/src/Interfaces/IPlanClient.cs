/*
 * Declares sync reads of a project's plan items, plan item resources and plan resources, each
 * returned as an EntitySync of that entity type.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Plan;
using LannoDor.Client.Entities.Sync;

namespace LannoDor.Client.Interfaces
{
    public interface IPlanClient
    {
        /// <summary>
        /// All three methods share one signature shape: the project id plus start, current and end
        /// row-version byte arrays.
        /// </summary>
        Task<ServerResult<EntitySync<PlanItem>>> GetPlanItems(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<PlanItemResource>>> GetPlanItemResources(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
        Task<ServerResult<EntitySync<PlanResource>>> GetPlanResources(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);
    }
}
