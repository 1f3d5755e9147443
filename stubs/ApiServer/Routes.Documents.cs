// Stand-in for the backend's document routes (DocumentServiceClient), stats and analytics
// (StatsAuthorizationServiceClient, StatsServiceClient, AnalyticsServiceClient), purchases
// (InAppPurchaseClient: nothing is ever paid), push notification settings
// (NotificationServiceClient), and the licensed modules' own services (custom forms, the agent
// chat), which refuse since the stand-in grants no licensed module.
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private static void MapDocuments(WebApplication app)
    {
        app.MapGet("document/{documentId:guid}/latest-revision", (Guid documentId, Store store) =>
        {
            if (store.Find("documents", documentId.ToString()) is not { } document) return Results.NotFound();
            // The newest revision of the document's revision chain.
            var root = Store.Get(document, "InitialRevisionId") ?? Store.Get(document, "Id");
            var latest = store.List("documents", d => Store.Matches(d, "InitialRevisionId", root) || Store.Matches(d, "Id", root))
                .OrderByDescending(d => DateTimeOffset.TryParse(Store.Get(d, "VersionDate"), out var date) ? date : DateTimeOffset.MinValue)
                .First();
            return Json(new JsonObject
            {
                ["DocumentId"] = latest["Id"]?.DeepClone(),
                ["DocumentRevisionName"] = latest["RevisionName"]?.DeepClone(),
                ["VersionDate"] = latest["VersionDate"]?.DeepClone() ?? latest["LastModified"]?.DeepClone(),
            });
        }).RequireAuthorization();

        app.MapGet("document/{documentId:guid}", (Guid documentId, Store store) =>
            store.Find("documents", documentId.ToString()) is { } document ? Json(document) : Results.NotFound()).RequireAuthorization();

        app.MapGet("project/{projectId:guid}/versions/{versionId:guid}", (Guid projectId, Guid versionId, Store store) =>
            store.Find("versions", versionId.ToString()) is { } version && InProject(version, projectId.ToString()) ? Json(version) : Results.NotFound()).RequireAuthorization();

        // Layers, annotations and annotation groups of documents, changed since a date (all without one).
        app.MapPost("documents/layers/sync", async (HttpContext context, Store store) =>
        {
            var body = await Body(context.Request);
            var answer = LayersAnswer(new JsonArray(), new JsonArray(), new JsonArray());
            foreach (var document in (body["Documents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                DateTimeOffset? since = DateTimeOffset.TryParse(Store.Get(document, "ModifiedSince"), out var date) ? date : null;
                AddLayers(store, answer, Store.Get(document, "DocumentId")!, since, CurrentUser(context));
            }
            return Json(answer);
        }).RequireAuthorization();
        app.MapGet("document/{documentId:guid}/layers", (HttpContext context, Guid documentId, DateTimeOffset? modifiedSince, Store store) =>
        {
            var answer = LayersAnswer(new JsonArray(), new JsonArray(), new JsonArray());
            AddLayers(store, answer, documentId.ToString(), modifiedSince, CurrentUser(context));
            return Json(answer);
        }).RequireAuthorization();
        // The device's changes: kept, and sent back to everyone from then on.
        app.MapPost("documents/layers", async (HttpContext context, Store store) =>
        {
            var user = CurrentUser(context);
            var body = await Body(context.Request);
            foreach (var (property, collection) in new[] { ("Layers", "layers"), ("AnnotationGroups", "annotation-groups"), ("Annotations", "annotations") })
            {
                foreach (var item in (body[property] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var entity = item.DeepClone().AsObject();
                    entity["IsDirty"] = false;
                    if (Store.Get(entity, "OwnerId") is null or "00000000-0000-0000-0000-000000000000") entity["OwnerId"] = user?.Id;
                    if (collection == "annotations" && Store.Get(entity, "DocumentId") is null && store.Find("layers", Store.Get(entity, "LayerId") ?? "") is { } layer)
                    {
                        entity["DocumentId"] = Store.Get(layer, "DocumentId");
                    }
                    if (Store.Get(entity, "IsActive") == "false" || Store.Get(entity, "IsDeleted") == "true")
                    {
                        store.Put(collection, entity);
                        store.Delete(collection, Store.Get(entity, "Id")!);
                    }
                    else
                    {
                        // Sent active again (an undone delete): no longer deleted.
                        if (Store.Get(entity, "IsDeleted") is null) entity["IsDeleted"] = false;
                        store.Put(collection, entity);
                    }
                }
            }
            return Results.Ok();
        }).RequireAuthorization();

        app.MapPut("document/{documentId:guid}/calibration", async (Guid documentId, HttpRequest request, Store store) =>
        {
            if (store.Find("documents", documentId.ToString()) is null) return Results.NotFound();
            var body = await Body(request);
            body["Id"] = documentId;
            store.Put("documents", body);
            return Results.Ok();
        }).RequireAuthorization();

        // Smartlinks of several documents, each changed after its row version (or date).
        app.MapPost("documents/smartlinks/sync", async (HttpRequest request, Store store) =>
        {
            var body = await Body(request);
            var smartlinks = new JsonArray();
            foreach (var document in (body["Documents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var id = Store.Get(document, "DocumentId");
                var after = RowVersionOf(document["RowVersion"]);
                DateTimeOffset? since = DateTimeOffset.TryParse(Store.Get(document, "ModifiedSince"), out var date) ? date : null;
                foreach (var link in store.List("smartlinks", s => Store.Matches(s, "DocumentId", id) && ModifiedSince(s, since), after ?? 0, includeDeleted: after is not null))
                {
                    smartlinks.Add(link);
                }
            }
            return Json(SmartlinksAnswer(store, smartlinks));
        }).RequireAuthorization();
        app.MapGet("document/{documentId:guid}/smartlinks", (Guid documentId, DateTimeOffset? modifiedSince, string? rowVersion, Store store) =>
        {
            var after = Store.ParseRowVersion(rowVersion);
            var changed = modifiedSince is not null || after is not null;
            return Json(SmartlinksAnswer(store, ArrayOf(store.List("smartlinks", s => Store.Matches(s, "DocumentId", documentId) && ModifiedSince(s, modifiedSince), after ?? 0, includeDeleted: changed))));
        }).RequireAuthorization();
        app.MapPost("document/{documentId:guid}/smartlinks", async (Guid documentId, HttpRequest request, Store store) =>
        {
            var link = await Body(request);
            link["DocumentId"] = documentId;
            link["IsPending"] = false;
            store.Put("smartlinks", link);
            return Results.Ok();
        }).RequireAuthorization();
        app.MapPut("document/{documentId:guid}/smartlinks/{smartlinkId:guid}", async (Guid documentId, Guid smartlinkId, HttpRequest request, Store store) =>
        {
            var link = await Body(request);
            link["Id"] = smartlinkId;
            link["DocumentId"] = documentId;
            link["IsPending"] = false;
            store.Put("smartlinks", link);
            return Results.Ok();
        }).RequireAuthorization();
        app.MapPost("document/{documentId:guid}/smartlinks/delete", async (Guid documentId, HttpRequest request, Store store) =>
        {
            var body = await Body(request);
            foreach (var id in body.Select(p => p.Value).OfType<JsonArray>().SelectMany(a => a)
                         .Select(n => n is JsonObject link ? Store.Get(link, "Id") : n?.ToString()).Where(i => i is not null))
            {
                store.Delete("smartlinks", id!);
            }
            return Results.Ok();
        }).RequireAuthorization();

        // Document exports: the stand-in does not render markups; the export is the original file.
        app.MapPost("document/{documentId:guid}/exports", async (Guid documentId, HttpRequest request, Store store, Blobs blobs) =>
        {
            if (store.Find("documents", documentId.ToString()) is not { } document) return Results.NotFound();
            var body = await Body(request);
            var projectId = Guid.Parse(Store.Get(document, "ProjectId")!);
            var extension = Store.Get(document, "FileExtension") ?? ".pdf";
            body["DocumentId"] = documentId;
            body["Status"] = "Done";
            body["FileName"] = $"{Store.Get(document, "Name")}{extension}";
            body["Url"] = await blobs.BlobUrl(Blobs.ProjectContainer(projectId), $"{documentId}/original{extension}");
            return Json(store.Put("document-exports", body));
        }).RequireAuthorization();
        app.MapGet("document/{documentId:guid}/exports/{exportId:guid}", (Guid exportId, Store store) =>
            store.Find("document-exports", exportId.ToString()) is { } export ? Json(export) : Results.NotFound()).RequireAuthorization();
        app.MapPost("document/{documentId:guid}/issues/export", async (Guid documentId, HttpRequest request, Store store) =>
        {
            var export = await Body(request);
            export["DocumentId"] = documentId;
            export["Kind"] = "issues";
            store.Put("exports", export);
            return Json(new JsonObject());
        }).RequireAuthorization();

        // Stats: a token for the stats API, which keeps the sessions it is sent.
        app.MapGet("account/stats-token", (HttpContext context, Oidc oidc) =>
        {
            if (CurrentUser(context) is not { } user) return Results.Unauthorized();
            var (token, expires) = oidc.StatsToken(user);
            return Json(new JsonObject { ["Token"] = token, ["Expiration"] = expires });
        }).RequireAuthorization();
        app.MapPost("stats/sessions", async (HttpContext context, Store store) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            foreach (var session in (await BodyArray(context.Request)).OfType<JsonObject>())
            {
                var entry = session.DeepClone().AsObject();
                entry["UserId"] = user.Id;
                store.Put("stats-sessions", entry);
            }
            return Results.Ok();
        }).RequireAuthorization();
        app.MapPost("analytics/{analyticsGroupId}/events", async (string analyticsGroupId, HttpRequest request, Store store) =>
        {
            var analyticsEvent = await Body(request);
            analyticsEvent["Group"] = analyticsGroupId;
            store.Put("analytics-events", analyticsEvent);
            return Results.Ok();
        }).RequireAuthorization();

        // Purchases: the stand-in sells nothing and accepts no receipt, so nothing is ever paid.
        app.MapGet("purchases/products", (string? store, Store data) => Json(ArrayOf(data.List("store-products")))).RequireAuthorization();
        app.MapPost("purchases/receipts", () => Error(400, "invalid_receipt")).RequireAuthorization();

        // Push notification installations and the project's notification settings.
        app.MapPost("notifications/installations", async (HttpContext context, Store store) =>
        {
            var installation = await Body(context.Request);
            installation["UserId"] = CurrentUser(context)?.Id;
            return Json(store.Put("notification-installations", installation));
        }).RequireAuthorization();
        app.MapPut("notifications/installations/{installationId:guid}", async (HttpContext context, Guid installationId, Store store) =>
        {
            var installation = await Body(context.Request);
            installation["Id"] = installationId;
            return Json(store.Put("notification-installations", installation));
        }).RequireAuthorization();
        app.MapDelete("notifications/installations/{installationId:guid}", (Guid installationId, Store store) =>
            store.Delete("notification-installations", installationId.ToString()) is not null ? Results.Ok() : Results.NotFound()).RequireAuthorization();
        foreach (var route in new[] { "email", "installations/{installationId:guid}" })
        {
            app.MapGet($"project/{{projectId:guid}}/notifications/{route}", (HttpContext context, Guid projectId, Store store) =>
                Json(store.Find("notification-settings", SettingsKey(context, projectId)) ?? new JsonObject
                {
                    ["NotifyIssueOwner"] = true, ["NotifyIssueAssignee"] = true,
                    ["NotifyOfDailyReportCreated"] = true, ["NotifyOfDailyReportAssigned"] = true,
                })).RequireAuthorization();
            app.MapPut($"project/{{projectId:guid}}/notifications/{route}", async (HttpContext context, Guid projectId, Store store) =>
            {
                var settings = await Body(context.Request);
                settings["Id"] = SettingsKey(context, projectId);
                store.Put("notification-settings", settings);
                return Results.Ok();
            }).RequireAuthorization();
            app.MapGet($"project/{{projectId:guid}}/notifications/{route}/workflows", (HttpContext context, Guid projectId, Store store) =>
                Json(store.Find("notification-workflow-settings", SettingsKey(context, projectId))?["Settings"]?.DeepClone() ?? new JsonArray())).RequireAuthorization();
            app.MapPut($"project/{{projectId:guid}}/notifications/{route}/workflows", async (HttpContext context, Guid projectId, Store store) =>
            {
                var settings = await BodyArray(context.Request);
                store.Put("notification-workflow-settings", new JsonObject { ["Id"] = SettingsKey(context, projectId), ["Settings"] = settings });
                return Results.Ok();
            }).RequireAuthorization();
        }

        // The licensed modules' services: no module is licensed here.
        app.MapMethods("organization/{organizationId:guid}/custom-forms-token", new[] { "POST" }, () => Error(403, "module_not_licensed")).RequireAuthorization();
        app.MapMethods("organization/{organizationId:guid}/custom-forms/{**rest}", new[] { "GET", "POST", "PUT", "DELETE" }, () => Error(403, "module_not_licensed")).RequireAuthorization();
        app.MapGet("organization/{organizationId:guid}/custom-forms", () => Error(403, "module_not_licensed")).RequireAuthorization();
        app.MapMethods("agent/{**rest}", new[] { "GET", "POST" }, () => Error(403, "module_not_licensed")).RequireAuthorization();
    }

    private static JsonObject LayersAnswer(JsonArray layers, JsonArray annotations, JsonArray groups) => new()
    {
        ["Layers"] = layers,
        ["Annotations"] = annotations,
        ["AnnotationGroups"] = groups,
        ["RequestDate"] = DateTimeOffset.UtcNow,
    };

    private static void AddLayers(Store store, JsonObject answer, string documentId, DateTimeOffset? since, SeedUser? user)
    {
        var changed = since is not null;
        var layers = store.List("layers", l => Store.Matches(l, "DocumentId", documentId) && LayerVisible(l, user) && ModifiedSince(l, since), includeDeleted: changed);
        var documentLayers = store.List("layers", l => Store.Matches(l, "DocumentId", documentId), includeDeleted: true);
        var layerIds = documentLayers.Select(l => Store.Get(l, "Id")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hiddenLayerIds = documentLayers.Where(l => !LayerVisible(l, user)).Select(l => Store.Get(l, "Id")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool InDocument(JsonObject e) => (Store.Matches(e, "DocumentId", documentId) || layerIds.Contains(Store.Get(e, "LayerId") ?? ""))
            && !hiddenLayerIds.Contains(Store.Get(e, "LayerId") ?? "");
        foreach (var layer in layers) ((JsonArray)answer["Layers"]!).Add(layer);
        foreach (var annotation in store.List("annotations", a => InDocument(a) && ModifiedSince(a, since), includeDeleted: changed)) ((JsonArray)answer["Annotations"]!).Add(annotation);
        foreach (var group in store.List("annotation-groups", g => InDocument(g) && ModifiedSince(g, since), includeDeleted: changed)) ((JsonArray)answer["AnnotationGroups"]!).Add(group);
    }

    private static string SettingsKey(HttpContext context, Guid projectId)
        => $"{CurrentUser(context)?.Id}-{projectId}-{context.Request.RouteValues["installationId"] ?? "email"}";

    private static long? RowVersionOf(JsonNode? node) => node is null ? null : Store.ParseRowVersion(node.ToString());

    private static JsonObject SmartlinksAnswer(Store store, JsonArray smartlinks) => new()
    {
        // The smartlinks travel as "Hyperlinks", as the client reads them.
        ["Hyperlinks"] = smartlinks,
        ["RequestDate"] = DateTimeOffset.UtcNow,
        ["RowVersion"] = Store.RowVersionToBase64(store.CurrentRowVersion),
    };
}
