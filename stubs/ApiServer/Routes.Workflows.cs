// Stand-in for the backend's workflow writes (WorkflowClient's batch PUTs under
// project/{projectId}/workflows): the workflows and their comments, photos, documents, files and
// pins are kept in the "workflows/..." collections that the module sync sends back, and every
// change is written to the workflow's audit history ("workflows/history", AuditEntity) as the
// workflow history screen reads it: the action, the field, From and To (dates as
// yyyy-MM-dd'T'HH:mm:ss.ffffffzzz, status and priority as { Id, Name, Color, BorderColor } JSON),
// the user who made it and the workflow's status at that time.
using System.Globalization;
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private const string WorkflowHistory = "workflows/history";

    /// <summary>The workflow fields whose changes the history records, and how their values are written.</summary>
    private static readonly (string Field, string Kind)[] AuditedWorkflowFields =
    {
        ("Name", "text"), ("Reference", "text"), ("Description", "text"), ("MoreInformation", "text"), ("Resolution", "text"),
        ("CostImpact", "text"), ("ScheduleImpact", "text"),
        ("DateOpened", "date"), ("DateRequired", "date"), ("DateClosed", "date"),
        ("ProjectWorkflowStatusId", "workflows/statuses"), ("ProjectWorkflowPriorityId", "workflows/priorities"),
        ("ProjectUserAssigneeIds", "text"), ("DisciplineIds", "text"),
    };

    /// <summary>Per route: the collection, the entity name the history gives it, and the field its entries name.</summary>
    private static readonly (string Route, string Entity, string Field)[] WorkflowChildren =
    {
        ("comments", "ProjectWorkflowComment", "Comment"), ("photos", "ProjectWorkflowPhoto", "Photo"),
        ("documents", "ProjectWorkflowDocument", "Document"), ("files", "ProjectWorkflowFile", "File"),
        ("pins", "ProjectWorkflowPin", "Pin"),
    };

    private static string? HistoryValue(Store store, JsonObject entity, string field, string kind)
    {
        var value = Store.Get(entity, field);
        if (string.IsNullOrEmpty(value)) return null;
        switch (kind)
        {
            case "date":
                return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? date.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) : value;
            case "text":
                return value;
            default:
                // A status or a priority: its name and colours as they are now.
                return (HistoryStatusOf(store, kind, value) ?? new JsonObject { ["Id"] = value }).ToJsonString();
        }
    }

    private static JsonObject? HistoryStatusOf(Store store, string collection, string? id)
        => id is null || store.Find(collection, id) is not { } found ? null : new JsonObject
        {
            ["Id"] = found["Id"]?.DeepClone(),
            ["Name"] = found["Name"]?.DeepClone(),
            ["Color"] = found["Color"]?.DeepClone(),
            ["BorderColor"] = found["BorderColor"]?.DeepClone(),
        };

    private static void AddWorkflowHistory(Store store, SeedUser? user, Guid projectId, string workflowId, string linkedEntityId, string entityType,
        string action, string field, string? from, string? to)
    {
        var workflow = store.Find("workflows/workflows", workflowId);
        var statusId = workflow is null ? null : Store.Get(workflow, "ProjectWorkflowStatusId");
        store.Put(WorkflowHistory, new JsonObject
        {
            ["ProjectId"] = projectId,
            ["WorkflowId"] = workflowId,
            ["LinkedEntityId"] = linkedEntityId,
            ["EntityType"] = entityType,
            ["ActionType"] = action,
            ["Field"] = field,
            ["From"] = from,
            ["To"] = to,
            ["Date"] = DateTimeOffset.UtcNow,
            ["IsDeleted"] = false,
            ["User"] = user is null ? null : new JsonObject
            {
                ["Id"] = user.Id, ["FirstName"] = user.FirstName, ["LastName"] = user.LastName, ["Email"] = user.Email,
            },
            ["Status"] = HistoryStatusOf(store, "workflows/statuses", statusId) ?? new JsonObject { ["Id"] = statusId ?? Guid.Empty.ToString() },
        });
    }

    /// <summary>The history of a workflow written by a client: its creation (its number) or each audited field that changed.</summary>
    private static void AuditWorkflow(Store store, SeedUser? user, Guid projectId, JsonObject? old, JsonObject stored)
    {
        var id = Store.Get(stored, "Id")!;
        if (old is null)
        {
            AddWorkflowHistory(store, user, projectId, id, id, "ProjectCustomWorkflow", "Added", "Number", null, Store.Get(stored, "Number"));
            return;
        }
        foreach (var (field, kind) in AuditedWorkflowFields)
        {
            var from = HistoryValue(store, old, field, kind);
            var to = HistoryValue(store, stored, field, kind);
            if (from == to) continue;
            var action = from is null ? "Added" : to is null ? "Removed" : "Updated";
            AddWorkflowHistory(store, user, projectId, id, id, "ProjectCustomWorkflow", action, field, from, to);
        }
    }

    /// <summary>The history of a comment, photo, document, file or pin: added, removed, and the notes or name of a photo or document changed.</summary>
    private static void AuditWorkflowChild(Store store, SeedUser? user, Guid projectId, string entityType, string field, JsonObject? old, JsonObject stored)
    {
        var workflowId = Store.Get(stored, "WorkflowId");
        if (workflowId is null) return;
        var id = Store.Get(stored, "Id")!;
        string? Label(JsonObject e) => Store.Get(e, "Content") ?? Store.Get(e, "Name") ?? Store.Get(e, "Filename")
            ?? (store.Find("documents", Store.Get(e, "DocumentId") ?? "") is { } document ? Store.Get(document, "Name") : Store.Get(e, "Value"));
        var deleted = Store.Get(stored, "IsDeleted") == "true";
        var wasDeleted = old is not null && Store.Get(old, "IsDeleted") == "true";
        if (old is null || wasDeleted)
        {
            if (!deleted) AddWorkflowHistory(store, user, projectId, workflowId, id, entityType, "Added", field, null, Label(stored));
            return;
        }
        if (deleted)
        {
            AddWorkflowHistory(store, user, projectId, workflowId, id, entityType, "Removed", field, Label(old), null);
            return;
        }
        foreach (var (property, historyField) in new[] { ("Notes", $"{field} Notes"), ("Name", $"{field} Name") })
        {
            if (field is not ("Photo" or "Document") || (property == "Name" && field != "Photo")) continue;
            var from = Store.Get(old, property);
            var to = Store.Get(stored, property);
            if (from == to) continue;
            AddWorkflowHistory(store, user, projectId, workflowId, id, entityType, "Updated", historyField, from, to);
        }
    }

    /// <summary>
    /// A batch write: the body's array holds the entities to keep; each is kept (clean, as the
    /// backend holds no upload state) and audited; the answer names their ids.
    /// </summary>
    private static async Task<IResult> WorkflowBatch(HttpContext context, Guid projectId, string collection, Action<Store, SeedUser?, JsonObject?, JsonObject> audit)
    {
        var store = context.RequestServices.GetRequiredService<Store>();
        var user = CurrentUser(context);
        if (user is null) return Results.Unauthorized();
        var body = await Body(context.Request);
        var items = body.Select(p => p.Value).OfType<JsonArray>().FirstOrDefault() ?? new JsonArray();
        var ids = new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            var entity = item.DeepClone().AsObject();
            entity["ProjectId"] = projectId;
            entity["IsDirty"] = false;
            // A workflow's assignee and discipline lists travel on their own calls too; the kept row has nothing left to send.
            foreach (var flag in new[] { "IsAssigneesDirty", "IsDisciplineDirty" })
            {
                if (entity.ContainsKey(flag)) entity[flag] = false;
            }
            var old = Store.Get(entity, "Id") is { } id ? store.Find(collection, id) : null;
            var stored = store.Put(collection, entity);
            audit(store, user, old, stored);
            ids.Add(Store.Get(stored, "Id"));
        }
        return Json(new JsonObject { ["Ids"] = ids });
    }

    private static void MapWorkflows(WebApplication app)
    {
        const string workflows = "project/{projectId:guid}/workflows";

        app.MapPut($"{workflows}/workflows", (HttpContext context, Guid projectId) =>
            WorkflowBatch(context, projectId, "workflows/workflows", (store, user, old, stored) =>
                AuditWorkflow(store, user, projectId, old, stored))).RequireAuthorization();

        foreach (var (route, entity, field) in WorkflowChildren)
        {
            var collection = $"workflows/{route}";
            app.MapPut($"{workflows}/{route}", (HttpContext context, Guid projectId) =>
                WorkflowBatch(context, projectId, collection, (store, user, old, stored) =>
                    AuditWorkflowChild(store, user, projectId, entity, field, old, stored))).RequireAuthorization();
        }
    }
}
