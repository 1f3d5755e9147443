// Stand-in for the backend's project modules that sync on their own: daily reports
// (DailyReportClient), workflows (WorkflowClient) and takeoffs (SmartPathClient). Each has its own
// sync metadata, per-entity row-version syncs ({ Entities, Metadata }) and batch writes
// (UpdateResult), kept in the Store per "{module}/{collection}".
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    /// <summary>Per module: the collections as the routes name them, and the entity name the module's sync metadata gives each.</summary>
    private static readonly Dictionary<string, (string Collection, string Entity)[]> Modules = new()
    {
        ["daily-reports"] = new[]
        {
            ("workforces", "ProjectWorkforce"), ("equipment", "ProjectEquipment"), ("activities", "ProjectActivity"),
            ("daily-weathers", "ProjectDailyWeather"), ("daily-workforces", "ProjectDailyWorkforce"), ("daily-equipment", "ProjectDailyEquipment"),
            ("daily-observations", "ProjectDailyObservation"), ("daily-health-safety", "ProjectDailyHealthSafety"), ("daily-visitors", "ProjectDailyVisitor"),
            ("daily-deliveries", "ProjectDailyDelivery"), ("daily-photos", "ProjectDailyPhoto"), ("daily-comments", "ProjectDailyComment"),
            ("daily-documents", "ProjectDailyDocument"), ("reports", "ProjectDailyReport"),
        },
        ["workflows"] = new[]
        {
            ("workflows", "ProjectCustomWorkflow"), ("statuses", "ProjectWorkflowStatus"), ("priorities", "ProjectWorkflowPriority"),
            ("types", "ProjectWorkflowType"), ("comments", "ProjectWorkflowComment"), ("photos", "ProjectWorkflowPhoto"),
            ("documents", "ProjectWorkflowDocument"), ("files", "ProjectWorkflowFile"), ("pins", "ProjectWorkflowPin"),
            ("history", "AuditEntity"),
        },
        ["takeoffs"] = new[]
        {
            ("annotations", "Annotation"), ("geometries", "Geometry"), ("labels", "Label"),
            ("geometry-label-relations", "GeometryLabelRelation"), ("snapshots", "TakeoffSnapshot"),
            ("snapshot-permissions", "TakeoffSnapshotPermission"), ("snapshot-documents", "TakeoffSnapshotDocument"),
        },
    };

    private static void MapModules(WebApplication app)
    {
        foreach (var (module, collections) in Modules)
        {
            app.MapGet($"project/{{projectId:guid}}/{module}/sync/metadata", (Guid projectId, HttpRequest request, Store store) =>
            {
                var start = Store.ParseRowVersion(request.Query["startRowVersion"]);
                var end = store.CurrentRowVersion;
                var entities = new JsonArray();
                foreach (var (collection, entity) in collections)
                {
                    var count = store.List($"{module}/{collection}", e => InProject(e, projectId.ToString()), start ?? 0, end, includeDeleted: start is not null).Count;
                    entities.Add(new JsonObject { ["Name"] = entity, ["Count"] = count, ["FullSync"] = false });
                }
                return Json(new JsonObject
                {
                    ["ForceFullSync"] = start is null,
                    ["EndRowVersion"] = Store.RowVersionToBase64(end),
                    ["Entities"] = entities,
                });
            }).RequireAuthorization();

            foreach (var (collection, _) in collections)
            {
                var key = $"{module}/{collection}";
                app.MapGet($"project/{{projectId:guid}}/{key}/sync", (Guid projectId, HttpRequest request, Store store) =>
                    ModuleSync(store, request, key, e => InProject(e, projectId.ToString()))).RequireAuthorization();
            }
        }

        // Batch writes: the body's array holds the entities to keep (clean: the backend holds no
        // upload state); the answer names their ids. The workflows' own are in Routes.Workflows.cs.
        foreach (var route in new[]
                 {
                     "daily-reports/workforces", "daily-reports/equipment", "daily-reports/activities", "daily-reports/reports",
                     "daily-reports/daily-workforces", "daily-reports/daily-equipment", "daily-reports/daily-observations",
                     "daily-reports/daily-health-safety", "daily-reports/daily-visitors", "daily-reports/daily-deliveries",
                     "daily-reports/daily-photos", "daily-reports/daily-comments", "daily-reports/daily-documents",
                     "workflows/assignees", "workflows/disciplines",
                     "takeoffs/snapshot-permissions", "takeoffs/snapshots",
                 })
        {
            var key = route;
            app.MapPut($"project/{{projectId:guid}}/{route}", async (Guid projectId, HttpRequest request, Store store) =>
            {
                var body = await Body(request);
                var items = body.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault() ?? new JsonArray();
                var ids = new JsonArray();
                foreach (var item in items.OfType<JsonObject>())
                {
                    var entity = item.DeepClone().AsObject();
                    entity["ProjectId"] = projectId;
                    entity["IsDirty"] = false;
                    if (key is "workflows/assignees" or "workflows/disciplines")
                    {
                        // One row per workflow: the list replaces the previous one.
                        entity["Id"] = Store.Get(entity, "ProjectWorkflowId");
                    }
                    ids.Add(Store.Get(store.Put(key, entity), "Id"));
                }
                return Json(new JsonObject { ["Ids"] = ids });
            }).RequireAuthorization();
        }

        // DailyReportClient: one daily report by id, and a new one (its weather is requested at once).
        app.MapGet("project/{projectId:guid}/daily-reports/{dailyReportId:guid}", (Guid projectId, Guid dailyReportId, Store store) =>
            store.Find("daily-reports/reports", dailyReportId.ToString()) is { } report && InProject(report, projectId.ToString())
                ? Json(report) : Results.NotFound()).RequireAuthorization();
        app.MapPost("project/{projectId:guid}/daily-reports", async (Guid projectId, HttpRequest request, Store store) =>
        {
            var body = await Body(request);
            body["ProjectId"] = projectId;
            body["IsDirty"] = false;
            var report = store.Put("daily-reports/reports", body);
            if (WeatherOfReport(store, Guid.Parse(Store.Get(report, "Id")!)) is null) CreateWeather(store, report, true);
            return Json(report);
        }).RequireAuthorization();

        // Exports are made by the backend and mailed; the stand-in records the request.
        app.MapPost("project/{projectId:guid}/daily-reports/{dailyReportId:guid}/export/{format}", (Guid projectId, Guid dailyReportId, string format, string? sections, Store store) =>
        {
            store.Put("exports", new JsonObject { ["ProjectId"] = projectId, ["DailyReportId"] = dailyReportId, ["Format"] = format, ["Sections"] = sections });
            return Results.Ok();
        }).RequireAuthorization();
        app.MapPost("project/{projectId:guid}/workflows/{workflowId:guid}/export/pdf", (Guid projectId, Guid workflowId, Store store) =>
        {
            store.Put("exports", new JsonObject { ["ProjectId"] = projectId, ["WorkflowId"] = workflowId, ["Format"] = "pdf" });
            return Results.Ok();
        }).RequireAuthorization();
        app.MapPost("project/{projectId:guid}/workflows/types/{workflowTypeId:guid}/export/xls", async (Guid projectId, Guid workflowTypeId, HttpRequest request, Store store) =>
        {
            var filters = await Body(request);
            store.Put("exports", new JsonObject { ["ProjectId"] = projectId, ["WorkflowTypeId"] = workflowTypeId, ["Format"] = "xls", ["Filters"] = filters });
            return Results.Ok();
        }).RequireAuthorization();
    }

    /// <summary>A module sync page: { Entities, Metadata: { NextRowVersion, IsSyncCompleted } }.</summary>
    private static IResult ModuleSync(Store store, HttpRequest request, string collection, Func<JsonObject, bool> filter)
    {
        var start = Store.ParseRowVersion(request.Query["startRowVersion"]) ?? 0;
        var current = Store.ParseRowVersion(request.Query["currentRowVersion"]);
        var end = Store.ParseRowVersion(request.Query["endRowVersion"]) ?? store.CurrentRowVersion;
        var rows = store.List(collection, filter, current ?? start, end, includeDeleted: start > 0 || current is not null);
        var page = rows.Take(SyncPageSize).ToList();
        var completed = rows.Count <= SyncPageSize;
        var next = completed || page.Count == 0 ? end : Store.ParseRowVersion(Store.Get(page[^1], "RowVersion"))!.Value;
        return Json(new JsonObject
        {
            ["Entities"] = new JsonArray(page.Select(r => (JsonNode)r).ToArray()),
            ["Metadata"] = new JsonObject
            {
                ["NextRowVersion"] = Store.RowVersionToBase64(next),
                ["IsSyncCompleted"] = completed,
            },
        });
    }
}
