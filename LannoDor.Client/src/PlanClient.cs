/*
 * Fetches three kinds of project plan data from a server as incremental sync results. Each method
 * turns its row-version bounds into a query string through ClientHelper, sends a GET on the shared
 * HttpClient and converts the response with ToServerResult. The methods share only the injected
 * client and need no call order.
 */
using LannoDor.Client.Entities.Plan;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    public class PlanClient : IPlanClient
    {
        /// <summary>
        /// Request paths are relative, so this client must carry a base address.
        /// </summary>
        private readonly HttpClient _httpClient;

        public PlanClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// For example, a project id ending in 01 requests "project/…01/plan/items/sync" plus the
        /// query string built from the three bounds.
        /// </summary>
        public Task<ServerResult<EntitySync<PlanItem>>> GetPlanItems
            (Guid projectId, byte[]? startRowVersion, byte[]? currentRowVersion, byte[]? endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // No separator is added here; the query string follows "sync" as it is returned.
            return _httpClient.GetAsync($"project/{projectId}/plan/items/sync{queryString}").ToServerResult<EntitySync<PlanItem>>();
        }

        public Task<ServerResult<EntitySync<PlanItemResource>>> GetPlanItemResources
            (Guid projectId, byte[]? startRowVersion, byte[]? currentRowVersion, byte[]? endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Same pattern as plan items, using the item-resources path.
            return _httpClient.GetAsync($"project/{projectId}/plan/item-resources/sync{queryString}").ToServerResult<EntitySync<PlanItemResource>>();
        }

        public Task<ServerResult<EntitySync<PlanResource>>> GetPlanResources
            (Guid projectId, byte[]? startRowVersion, byte[]? currentRowVersion, byte[]? endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Same pattern, using the resources path.
            return _httpClient.GetAsync($"project/{projectId}/plan/resources/sync{queryString}").ToServerResult<EntitySync<PlanResource>>();
        }
    }
}
