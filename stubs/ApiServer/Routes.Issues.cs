// Stand-in for the backend's issue tracking routes (IssueTrackingServiceClient, under
// project/{projectId}/issues): issues with their tasks, comments, files, photos, custom field
// values and history, the status actions (complete, retract, reject, close, reopen, send back)
// and the project's issue categories, types, locations and custom values. Issues are kept in the
// "issues" collection (so the project sync sends them back), the rest in the collections the
// project sync reads.
using System.Security.Claims;
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    /// <summary>IssueStatus as the client's enum numbers it: an incoming number is read by this list, and the stand-in writes these names.</summary>
    private static readonly string[] IssueStatuses = { "None", "Open", "InProgress", "PendingValidation", "Closed" };

    private static string? StatusName(JsonNode? status)
    {
        var text = status switch
        {
            JsonValue v when v.TryGetValue<int>(out var number) => number >= 0 && number < IssueStatuses.Length ? IssueStatuses[number] : number.ToString(),
            JsonValue v when v.TryGetValue<string>(out var name) => name,
            _ => null,
        };
        return text;
    }

    private static bool HasStatus(JsonObject item, string status) => string.Equals(StatusName(item["Status"]), status, StringComparison.Ordinal);

    private static JsonArray Items(JsonObject issue, string property) => issue[property] as JsonArray ?? (JsonArray)(issue[property] = new JsonArray());

    private static void AddHistory(Store store, JsonObject issue, Guid userId, string historyEvent, string? oldValue = null, string? newValue = null)
    {
        var entry = new JsonObject
        {
            ["Id"] = Guid.NewGuid(),
            ["IssueId"] = Store.Get(issue, "Id"),
            ["ProjectId"] = Store.Get(issue, "ProjectId"),
            ["Event"] = historyEvent,
            ["ByUserId"] = userId,
            ["Date"] = DateTimeOffset.UtcNow,
            ["OldValue"] = oldValue,
            ["NewValue"] = newValue,
        };
        Items(issue, "History").Add(entry.DeepClone());
        store.Put("issue-history", entry);
    }

    private static void SetStatus(Store store, JsonObject issue, Guid userId, string status)
    {
        var old = StatusName(issue["Status"]);
        if (old == status) return;
        issue["Status"] = status;
        AddHistory(store, issue, userId, "Status", old, status);
    }

    private static void AddComment(Store store, JsonObject issue, Guid userId, string? comment, bool isSolution = false)
    {
        if (string.IsNullOrWhiteSpace(comment)) return;
        var entry = new JsonObject
        {
            ["Id"] = Guid.NewGuid(),
            ["IssueId"] = Store.Get(issue, "Id"),
            ["ProjectId"] = Store.Get(issue, "ProjectId"),
            ["Comment"] = comment,
            ["CreatedBy"] = userId,
            ["Date"] = DateTimeOffset.UtcNow,
            ["IsSolution"] = isSolution,
        };
        Items(issue, "Comments").Add(entry.DeepClone());
        store.Put("issue-comments", entry);
    }

    private static void AddPhotos(Store store, JsonObject issue, JsonArray photos)
    {
        foreach (var photo in photos.OfType<JsonObject>())
        {
            var entry = new JsonObject
            {
                ["Id"] = Store.Get(photo, "PhotoId"),
                ["IssueId"] = Store.Get(issue, "Id"),
                ["ProjectId"] = Store.Get(issue, "ProjectId"),
                ["Description"] = Store.Get(photo, "Description"),
                ["Timestamp"] = photo["Timestamp"]?.DeepClone(),
            };
            Items(issue, "Photos").Add(entry.DeepClone());
            store.Put("issue-photos", entry);
        }
    }

    /// <summary>The issue's tasks also stand on their own (the project sync reads them), each with its issue.</summary>
    private static void KeepTasks(Store store, JsonObject issue)
    {
        foreach (var task in Items(issue, "Tasks").OfType<JsonObject>())
        {
            var entry = task.DeepClone().AsObject();
            entry["IssueId"] = Store.Get(issue, "Id");
            entry["ProjectId"] = Store.Get(issue, "ProjectId");
            store.Put("issue-tasks", entry);
        }
    }

    /// <summary>Reads the issue, lets the change run on it, stores it (new row version) and answers it.</summary>
    private static async Task<IResult> ChangeIssue(HttpContext context, Guid projectId, Guid issueId, Func<JsonObject, Guid, JsonObject, IResult?> change, bool readBody = true)
    {
        var store = context.RequestServices.GetRequiredService<Store>();
        var user = CurrentUser(context);
        if (user is null) return Results.Unauthorized();
        var issue = store.Find("issues", issueId.ToString());
        if (issue is null || !InProject(issue, projectId.ToString())) return Error(404, "issue_not_found");
        var body = readBody ? await Body(context.Request) : new JsonObject();
        var refused = change(issue, user.Id, body);
        if (refused is not null) return refused;
        KeepTasks(store, issue);
        return Json(store.Put("issues", issue));
    }

    private static void MapIssues(WebApplication app)
    {
        const string issues = "project/{projectId:guid}/issues";

        app.MapGet($"{issues}/structure", (Guid projectId, DateTimeOffset? modifiedSince, Store store) =>
        {
            var id = projectId.ToString();
            bool Changed(JsonObject e) => InProject(e, id) && (modifiedSince is null ||
                (DateTimeOffset.TryParse(Store.Get(e, "LastModified"), out var modified) && modified >= modifiedSince));
            JsonArray Of(string collection) => new(store.List(collection, Changed).Select(e => (JsonNode)e).ToArray());
            return Json(new JsonObject
            {
                ["Issues"] = Of("issues"),
                ["IssueCategories"] = Of("issue-categories"),
                ["IssueTypes"] = Of("issue-types"),
                ["IssueLocations"] = Of("issue-locations"),
                ["IssueCustomFields"] = Of("issue-custom-fields"),
                ["IssueCustomValues"] = Of("issue-custom-values"),
                ["RequestDate"] = DateTimeOffset.UtcNow,
            });
        }).RequireAuthorization();

        app.MapGet($"{issues}/{{issueId:guid}}", (Guid projectId, Guid issueId, Store store) =>
            store.Find("issues", issueId.ToString()) is { } issue && InProject(issue, projectId.ToString()) ? Json(issue) : Error(404, "issue_not_found")).RequireAuthorization();

        // A new issue gets the project's next number, its creator, the status Open (its tasks too) and a Created history entry.
        app.MapPost(issues, async (HttpContext context, Guid projectId, Store store) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            var issue = await Body(context.Request);
            var id = projectId.ToString();
            issue["ProjectId"] = projectId;
            issue["Number"] = store.List("issues", e => InProject(e, id), includeDeleted: true)
                .Select(e => int.TryParse(Store.Get(e, "Number"), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            issue["CreatedBy"] = user.Id;
            issue["CreatedOn"] ??= DateTimeOffset.UtcNow;
            issue["Status"] = "Open";
            foreach (var task in Items(issue, "Tasks").OfType<JsonObject>())
            {
                task["Status"] = "Open";
            }
            AddHistory(store, issue, user.Id, "Created");
            var stored = store.Put("issues", issue);
            KeepTasks(store, stored);
            return Json(stored);
        }).RequireAuthorization();

        app.MapPut($"{issues}/{{issueId:guid}}/properties/{{propertyName}}", (HttpContext context, Guid projectId, Guid issueId, string propertyName) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var old = Store.Get(issue, propertyName);
                var value = body["Value"]?.DeepClone();
                issue[propertyName] = propertyName == "Status" ? StatusName(value) : value;
                var historyEvent = propertyName is "DueDate" or "Status" or "Location" or "Level" or "AreaId" or "ScheduleImpact" ? propertyName : "UpdateDescriptionDoc";
                AddHistory(context.RequestServices.GetRequiredService<Store>(), issue, userId, historyEvent, old, Store.Get(issue, propertyName));
                return null;
            })).RequireAuthorization();

        app.MapDelete($"{issues}/{{issueId:guid}}", (Guid projectId, Guid issueId, Store store) =>
            store.Find("issues", issueId.ToString()) is { } issue && InProject(issue, projectId.ToString()) && store.Delete("issues", issueId.ToString()) is not null
                ? Results.Ok() : Results.NotFound()).RequireAuthorization();

        // The assignees' tasks (a new one is open); an issue pending validation whose tasks are all open again is open again.
        app.MapPut($"{issues}/{{issueId:guid}}/tasks", async (HttpContext context, Guid projectId, Guid issueId) =>
        {
            var tasks = await BodyArray(context.Request);
            return await ChangeIssue(context, projectId, issueId, readBody: false, change: (issue, userId, _) =>
            {
                foreach (var task in tasks.OfType<JsonObject>()) task["Status"] = StatusName(task["Status"]) is { } name and not "None" ? name : "Open";
                issue["Tasks"] = tasks.DeepClone();
                AddHistory(context.RequestServices.GetRequiredService<Store>(), issue, userId, "AssignedToList");
                if (HasStatus(issue, "PendingValidation") && tasks.OfType<JsonObject>().All(t => HasStatus(t, "Open")))
                {
                    SetStatus(context.RequestServices.GetRequiredService<Store>(), issue, userId, "Open");
                }
                return null;
            });
        }).RequireAuthorization();

        // Complete: the user's own tasks are pending validation; an open issue becomes so too and loses its flag.
        app.MapPost($"{issues}/{{issueId:guid}}/complete", (HttpContext context, Guid projectId, Guid issueId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var store = context.RequestServices.GetRequiredService<Store>();
                foreach (var task in Items(issue, "Tasks").OfType<JsonObject>().Where(t => Store.Matches(t, "AssigneeId", userId)))
                {
                    task["Status"] = "PendingValidation";
                }
                if (HasStatus(issue, "Open"))
                {
                    SetStatus(store, issue, userId, "PendingValidation");
                    issue["Flag"] = "None";
                }
                AddComment(store, issue, userId, Store.Get(body, "Comment"), isSolution: true);
                if (body["Photos"] is JsonArray photos) AddPhotos(store, issue, photos);
                AddHistory(store, issue, userId, "IssueSolved");
                return null;
            })).RequireAuthorization();

        // Close: every task and the issue are closed.
        app.MapPost($"{issues}/{{issueId:guid}}/close", (HttpContext context, Guid projectId, Guid issueId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var store = context.RequestServices.GetRequiredService<Store>();
                foreach (var task in Items(issue, "Tasks").OfType<JsonObject>()) task["Status"] = "Closed";
                SetStatus(store, issue, userId, "Closed");
                AddComment(store, issue, userId, Store.Get(body, "Reason"));
                return null;
            })).RequireAuthorization();

        // Reopen and reject: the issue and its tasks are open again.
        foreach (var (action, historyEvent) in new[] { ("reopen", "Open"), ("reject", "Rejected") })
        {
            app.MapPost($"{issues}/{{issueId:guid}}/{action}", (HttpContext context, Guid projectId, Guid issueId) =>
                ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
                {
                    var store = context.RequestServices.GetRequiredService<Store>();
                    foreach (var task in Items(issue, "Tasks").OfType<JsonObject>()) task["Status"] = "Open";
                    SetStatus(store, issue, userId, "Open");
                    AddComment(store, issue, userId, Store.Get(body, "Reason"));
                    AddHistory(store, issue, userId, historyEvent);
                    return null;
                })).RequireAuthorization();
        }

        // Send back: the user hands back the task; an open issue is in progress once every
        // remaining task is.
        app.MapPost($"{issues}/{{issueId:guid}}/send-back", (HttpContext context, Guid projectId, Guid issueId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var store = context.RequestServices.GetRequiredService<Store>();
                var remaining = new JsonArray(Items(issue, "Tasks").OfType<JsonObject>()
                    .Where(t => !Store.Matches(t, "AssigneeId", userId)).Select(t => t.DeepClone()).ToArray());
                issue["Tasks"] = remaining;
                issue["Flag"] = "ForReAssignment";
                if (HasStatus(issue, "Open") && remaining.OfType<JsonObject>().All(t => HasStatus(t, "InProgress")))
                {
                    SetStatus(store, issue, userId, "InProgress");
                }
                AddComment(store, issue, userId, Store.Get(body, "Reason"));
                AddHistory(store, issue, userId, "Pullback");
                return null;
            })).RequireAuthorization();

        // Retract: the user's own tasks are open again, and so is an issue pending validation.
        app.MapPost($"{issues}/{{issueId:guid}}/retract", (HttpContext context, Guid projectId, Guid issueId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var store = context.RequestServices.GetRequiredService<Store>();
                foreach (var task in Items(issue, "Tasks").OfType<JsonObject>().Where(t => Store.Matches(t, "AssigneeId", userId)))
                {
                    task["Status"] = "Open";
                }
                if (HasStatus(issue, "PendingValidation")) SetStatus(store, issue, userId, "Open");
                AddComment(store, issue, userId, Store.Get(body, "Reason"));
                return null;
            })).RequireAuthorization();

        app.MapPost($"{issues}/{{issueId:guid}}/comments", (HttpContext context, Guid projectId, Guid issueId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                AddComment(context.RequestServices.GetRequiredService<Store>(), issue, userId, Store.Get(body, "Comment"));
                return null;
            })).RequireAuthorization();

        app.MapPost($"{issues}/{{issueId:guid}}/files", async (HttpContext context, Guid projectId, Guid issueId) =>
        {
            var files = await BodyArray(context.Request);
            return await ChangeIssue(context, projectId, issueId, readBody: false, change: (issue, userId, _) =>
            {
                var store = context.RequestServices.GetRequiredService<Store>();
                foreach (var file in files.OfType<JsonObject>())
                {
                    var entry = file.DeepClone().AsObject();
                    entry["IssueId"] = issueId;
                    entry["ProjectId"] = projectId;
                    entry["UploadedBy"] = userId;
                    entry["UploadedOn"] ??= DateTimeOffset.UtcNow;
                    Items(issue, "Files").Add(store.Put("issue-files", entry));
                }
                return null;
            });
        }).RequireAuthorization();

        app.MapDelete($"{issues}/{{issueId:guid}}/files/{{fileId}}", (HttpContext context, Guid projectId, Guid issueId, string fileId) =>
            ChangeIssue(context, projectId, issueId, (issue, _, _) =>
            {
                var files = Items(issue, "Files");
                foreach (var file in files.OfType<JsonObject>().Where(f => Store.Matches(f, "Id", fileId)).ToList()) files.Remove(file);
                context.RequestServices.GetRequiredService<Store>().Delete("issue-files", fileId);
                return null;
            })).RequireAuthorization();

        app.MapPost($"{issues}/{{issueId:guid}}/photos", async (HttpContext context, Guid projectId, Guid issueId) =>
        {
            var photos = await BodyArray(context.Request);
            return await ChangeIssue(context, projectId, issueId, readBody: false, change: (issue, _, _) =>
            {
                AddPhotos(context.RequestServices.GetRequiredService<Store>(), issue, photos);
                return null;
            });
        }).RequireAuthorization();

        app.MapPut($"{issues}/{{issueId:guid}}/photos/{{photoId}}", (HttpContext context, Guid projectId, Guid issueId, string photoId) =>
            ChangeIssue(context, projectId, issueId, (issue, _, body) =>
            {
                foreach (var photo in Items(issue, "Photos").OfType<JsonObject>().Where(p => Store.Matches(p, "Id", photoId)))
                {
                    photo["Description"] = Store.Get(body, "Description");
                    context.RequestServices.GetRequiredService<Store>().Put("issue-photos", photo.DeepClone().AsObject());
                }
                return null;
            })).RequireAuthorization();

        app.MapDelete($"{issues}/{{issueId:guid}}/photos/{{photoId}}", (HttpContext context, Guid projectId, Guid issueId, string photoId) =>
            ChangeIssue(context, projectId, issueId, (issue, _, _) =>
            {
                var photos = Items(issue, "Photos");
                foreach (var photo in photos.OfType<JsonObject>().Where(p => Store.Matches(p, "Id", photoId)).ToList()) photos.Remove(photo);
                context.RequestServices.GetRequiredService<Store>().Delete("issue-photos", photoId);
                return null;
            })).RequireAuthorization();

        // A custom field takes one value per issue; a relation id already used is refused.
        app.MapPost($"{issues}/{{issueId:guid}}/custom-relations", async (HttpContext context, Guid projectId, Guid issueId, Store store) =>
        {
            var relation = await Body(context.Request);
            var issue = store.Find("issues", issueId.ToString());
            if (issue is null || !InProject(issue, projectId.ToString())) return Error(404, "issue_not_found");
            var relations = Items(issue, "FieldValueRelations");
            if (relations.OfType<JsonObject>().Any(r => Store.Matches(r, "Id", Store.Get(relation, "Id"))))
            {
                return Error(400, "id_already_taken");
            }
            if (relations.OfType<JsonObject>().Any(r => Store.Matches(r, "FieldId", Store.Get(relation, "FieldId"))))
            {
                return Error(400, "value_must_be_unique");
            }
            relation["IssueId"] = issueId;
            relations.Add(relation.DeepClone());
            store.Put("issues", issue);
            return Json(relation);
        }).RequireAuthorization();

        app.MapPut($"{issues}/{{issueId:guid}}/custom-relations/{{relationId}}", (HttpContext context, Guid projectId, Guid issueId, string relationId) =>
            ChangeIssue(context, projectId, issueId, (issue, userId, body) =>
            {
                var relation = Items(issue, "FieldValueRelations").OfType<JsonObject>().FirstOrDefault(r => Store.Matches(r, "Id", relationId));
                if (relation is null) return Error(404, "relation_not_found");
                relation["ValueId"] = body["ValueId"]?.DeepClone();
                AddHistory(context.RequestServices.GetRequiredService<Store>(), issue, userId, "CustomRelationShip", null, Store.Get(relation, "ValueId"));
                return null;
            })).RequireAuthorization();

        // The project's categories, types, locations and custom values.
        foreach (var (route, collection) in new[]
                 {
                     ("categories", "issue-categories"), ("types", "issue-types"),
                     ("locations", "issue-locations"), ("custom-values", "issue-custom-values"),
                 })
        {
            app.MapGet($"{issues}/{route}", (Guid projectId, Store store) =>
                Json(new JsonArray(store.List(collection, e => InProject(e, projectId.ToString())).Select(e => (JsonNode)e).ToArray()))).RequireAuthorization();
            app.MapGet($"{issues}/{route}/{{id}}", (Guid projectId, string id, Store store) =>
                store.Find(collection, id) is { } entity && InProject(entity, projectId.ToString()) ? Json(entity) : Results.NotFound()).RequireAuthorization();
            app.MapPost($"{issues}/{route}", async (Guid projectId, HttpRequest request, Store store) =>
            {
                var entity = await Body(request);
                if (Store.Get(entity, "Id") is { } id && store.Find(collection, id) is not null)
                {
                    return Error(400, "id_already_taken");
                }
                entity["ProjectId"] = projectId;
                return Json(store.Put(collection, entity));
            }).RequireAuthorization();
            app.MapPut($"{issues}/{route}/{{id}}", async (Guid projectId, string id, HttpRequest request, Store store) =>
            {
                if (store.Find(collection, id) is not { } existing || !InProject(existing, projectId.ToString())) return Results.NotFound();
                var entity = await Body(request);
                entity["Id"] = id;
                return Json(store.Put(collection, entity));
            }).RequireAuthorization();
            app.MapDelete($"{issues}/{route}/{{id}}", (Guid projectId, string id, Store store) =>
                store.Find(collection, id) is { } existing && InProject(existing, projectId.ToString()) && store.Delete(collection, id) is not null
                    ? Results.Ok() : Results.NotFound()).RequireAuthorization();
        }

        app.MapGet($"{issues}/custom-fields/{{fieldId:guid}}/value", (Guid projectId, Guid fieldId, Store store) =>
            store.List("issue-custom-values", e => InProject(e, projectId.ToString()) && Store.Matches(e, "FieldId", fieldId)).FirstOrDefault() is { } value
                ? Json(value) : Results.NotFound()).RequireAuthorization();

        // The export is made by the backend and mailed; the stand-in records the request.
        app.MapPost($"{issues}/export", async (Guid projectId, Guid? folderId, HttpRequest request, Store store) =>
        {
            var export = await Body(request);
            export["ProjectId"] = projectId;
            export["FolderId"] = folderId;
            export["Kind"] = "issues";
            store.Put("exports", export);
            return Json(new JsonObject());
        }).RequireAuthorization();
    }
}
