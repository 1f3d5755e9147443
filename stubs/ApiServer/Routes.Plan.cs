// Stand-in for the backend's plan (PlanClient, under project/{projectId}/plan): the plan items and
// their resource assignments are the project's, synced by the generic project sync routes
// (Routes.Projects.cs, collections "plan/items" and "plan/item-resources"); the resources belong to
// the organization (PlanResource carries OrganizationId, no project), so a project's sync sends its
// organization's. The plan is made on the web: the seed holds it, the app only reads it.
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private static void MapPlan(WebApplication app)
    {
        app.MapGet("project/{projectId:guid}/plan/resources/sync", (Guid projectId, HttpRequest request, Store store) =>
        {
            if (store.Find("projects", projectId.ToString()) is not { } project) return Results.NotFound();
            var organizationId = Store.Get(project, "OrganizationId");
            return Sync(store, request, "plan/resources", r => Store.Matches(r, "OrganizationId", organizationId));
        }).RequireAuthorization();
    }
}
