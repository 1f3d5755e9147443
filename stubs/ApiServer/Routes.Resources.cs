// Stand-in for the backend's other routes that the clients call: the project structure and
// exports (ProjectServiceClient), favorites (FavoriteServiceClient), shared resources
// (ResourceServiceClient), the user's resources and stamps (UserResourceClient), support uploads
// (SupportServiceClient) and mail (ApplicationServiceClient).
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private static JsonArray ArrayOf(IEnumerable<JsonObject> items) => new(items.Select(e => (JsonNode)e).ToArray());

    private static bool ModifiedSince(JsonObject entity, DateTimeOffset? since)
        => since is null || (DateTimeOffset.TryParse(Store.Get(entity, "LastModified"), out var modified) && modified >= since);

    private static void MapResources(WebApplication app)
    {
        // ProjectServiceClient.GetProjectStructure: projects and what changed in them since the given dates.
        app.MapGet("projects/structure", (DateTimeOffset? modifiedSince, DateTimeOffset? layersModifiedSince, DateTimeOffset? issuesModifiedSince,
            bool? projectsOnly, Guid? projectId, HttpContext context, Store store, Blobs blobs) =>
        {
            var user = CurrentUser(context);
            bool InScope(JsonObject e) => projectId is null || InProject(e, projectId.Value.ToString());
            var projects = store.List("projects", p => IsMember(p, user) && (projectId is null || Store.Matches(p, "Id", projectId))).Select(p => ForUser(p, user, blobs));
            var only = projectsOnly == true;
            JsonArray Of(string collection, DateTimeOffset? since) =>
                only ? new JsonArray() : ArrayOf(store.List(collection, e => InScope(e) && ModifiedSince(e, since)));
            var organization = store.Seed.Organization.DeepClone().AsObject();
            organization["IsTrial"] = false;
            return Json(new JsonObject
            {
                ["RequestDate"] = DateTimeOffset.UtcNow,
                ["LayersRequestDate"] = DateTimeOffset.UtcNow,
                ["IssuesRequestDate"] = DateTimeOffset.UtcNow,
                ["Organizations"] = new JsonArray(organization),
                ["Projects"] = ArrayOf(projects.Where(p => ModifiedSince(p, modifiedSince))),
                ["Folders"] = Of("folders", modifiedSince),
                ["Documents"] = Of("documents", modifiedSince),
                ["Versions"] = Of("versions", modifiedSince),
                ["Issues"] = Of("issues", issuesModifiedSince),
                ["IssueCategories"] = Of("issue-categories", issuesModifiedSince),
                ["IssueTypes"] = Of("issue-types", issuesModifiedSince),
            });
        }).RequireAuthorization();

        // ProjectServiceClient.Export: the archive is made by the backend; the stand-in records the
        // request and names where the archive will be.
        app.MapPost("project/{projectId:guid}/export", async (Guid projectId, HttpRequest request, Store store, Blobs blobs) =>
        {
            var export = await Body(request);
            export["ProjectId"] = projectId;
            export["Kind"] = "archive";
            var stored = store.Put("exports", export);
            var fileName = $"export-{Store.Get(stored, "Id")}.zip";
            return Json(new JsonObject { ["FileName"] = fileName, ["Url"] = await blobs.BlobUrl(Blobs.ProjectContainer(projectId), $"exports/{fileName}") });
        }).RequireAuthorization();

        app.MapGet("project/{projectId:guid}/hyperlink-migration", () => Json(new JsonObject())).RequireAuthorization();

        app.MapPost("project/{projectId:guid}/photos/{photoId:guid}/thumbnail-job", (Guid projectId, Guid photoId, Store store) =>
        {
            store.Put("thumbnail-jobs", new JsonObject { ["ProjectId"] = projectId, ["PhotoId"] = photoId });
            return Results.Ok();
        }).RequireAuthorization();

        // Stamp exports (project and user): recorded, and reported pending, as the backend makes them later.
        app.MapPost("project/{projectId:guid}/stamps/{stampId:guid}/export", (Guid projectId, Guid stampId, Store store) =>
            Json(store.Put("stamp-exports", new JsonObject { ["ProjectId"] = projectId, ["StampId"] = stampId, ["Status"] = "Pending" }))).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/stamps/exports/{exportId:guid}", (Guid exportId, Store store) =>
            store.Find("stamp-exports", exportId.ToString()) is { } export ? Json(export) : Results.NotFound()).RequireAuthorization();

        // FavoriteServiceClient: favorites and their items, kept per user and shared as their permission says.
        app.MapPost("favorites/sync", async (HttpContext context, Store store) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            var body = await Body(context.Request);
            foreach (var favorite in (body["FavoriteDtos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var entity = favorite.DeepClone().AsObject();
                entity["OwnerId"] ??= user.Id;
                entity["IsDirty"] = false;
                store.Put("favorites", entity);
            }
            foreach (var item in (body["FavoriteItemDtos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var entity = item.DeepClone().AsObject();
                entity["IsDirty"] = false;
                store.Put("favorite-items", entity);
            }
            return Results.Ok();
        }).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/favorites", (HttpContext context, Guid projectId, DateTimeOffset? modifiedSince, Store store) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            // The owner's, the public ones (FavoritePermission.Public, 2) and those shared with the user.
            bool Visible(JsonObject f) => Store.Matches(f, "OwnerId", user.Id) || Store.Get(f, "Permission") is "2" or "Public" || !string.IsNullOrEmpty(Store.Get(f, "UserIds")) && Store.Get(f, "UserIds")!.Contains(user.Id.ToString(), StringComparison.OrdinalIgnoreCase);
            var favorites = store.List("favorites", f => Visible(f) && (Store.Get(f, "ProjectId") is null || InProject(f, projectId.ToString())) && ModifiedSince(f, modifiedSince), includeDeleted: modifiedSince is not null);
            var ids = favorites.Select(f => Store.Get(f, "Id")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var items = store.List("favorite-items", i => ids.Contains(Store.Get(i, "FavoriteId") ?? "") && ModifiedSince(i, modifiedSince), includeDeleted: modifiedSince is not null);
            return Json(new JsonObject { ["FavoriteDtos"] = ArrayOf(favorites), ["FavoriteItemDtos"] = ArrayOf(items) });
        }).RequireAuthorization();

        // ResourceServiceClient: the shared resources container, time zones, priorities, stamps, app config.
        app.MapGet("resources/sas", async (Blobs blobs) => Json((await blobs.ContainerSas("resources", false)).Token)).RequireAuthorization();
        app.MapGet("resources/timezones", (Store store) => Json(ArrayOf(store.List("timezones")))).RequireAuthorization();
        app.MapGet("resources/issue-priorities", (Store store) => Json(ArrayOf(store.List("issue-priorities", p => Store.Get(p, "ProjectId") is null)))).RequireAuthorization();
        app.MapGet("resources/stamps", (Store store) => Json(ArrayOf(store.List("stamps")))).RequireAuthorization();
        app.MapGet("resources/app-config", (HttpRequest request) =>
            Json(new JsonObject { ["WebAppBaseUrl"] = $"{request.Scheme}://{request.Host}/" })).RequireAuthorization();

        // UserResourceClient: the user's container and stamps.
        app.MapGet("user/resources/sas", async (HttpContext context, Blobs blobs) =>
            CurrentUser(context) is { } user ? Json((await blobs.ContainerSas(Blobs.UserContainer(user.Id), false)).Token) : Results.Unauthorized()).RequireAuthorization();
        app.MapGet("user/{userId:guid}/resources/sas", async (Guid userId, Blobs blobs) =>
            Json((await blobs.ContainerSas(Blobs.UserContainer(userId), false)).Token)).RequireAuthorization();
        app.MapGet("user/resources/sas/upload", async (HttpContext context, Blobs blobs) =>
            CurrentUser(context) is { } user ? Json((await blobs.ContainerSas(Blobs.UserContainer(user.Id), true)).Token) : Results.Unauthorized()).RequireAuthorization();
        app.MapGet("user/stamps", (HttpContext context, Store store) =>
            CurrentUser(context) is { } user ? Json(ArrayOf(store.List("user-stamps", s => Store.Matches(s, "UserId", user.Id)))) : Results.Unauthorized()).RequireAuthorization();
        app.MapPost("user/stamps", async (HttpContext context, Store store) =>
        {
            if (CurrentUser(context) is not { } user) return Results.Unauthorized();
            var body = await Body(context.Request);
            var stamp = store.Find("stamps", Store.Get(body, "StampId") ?? "")?.DeepClone().AsObject() ?? new JsonObject();
            stamp["Id"] = Guid.NewGuid();
            stamp["StampId"] = Store.Get(body, "StampId");
            stamp["UserId"] = user.Id;
            return Json(store.Put("user-stamps", stamp));
        }).RequireAuthorization();
        app.MapDelete("user/stamps/{stampId:guid}", (HttpContext context, Guid stampId, Store store) =>
            store.Find("user-stamps", stampId.ToString()) is { } stamp && CurrentUser(context) is { } user && Store.Matches(stamp, "UserId", user.Id) && store.Delete("user-stamps", stampId.ToString()) is not null
                ? Results.Ok() : Results.NotFound()).RequireAuthorization();
        app.MapPost("user/stamps/exports", async (HttpContext context, Store store) =>
        {
            if (CurrentUser(context) is not { } user) return Results.Unauthorized();
            var body = await Body(context.Request);
            return Json(store.Put("stamp-exports", new JsonObject { ["UserId"] = user.Id, ["StampId"] = Store.Get(body, "StampId"), ["Status"] = "Pending" }));
        }).RequireAuthorization();
        app.MapGet("user/stamps/exports/{exportId:guid}", (Guid exportId, Store store) =>
            store.Find("stamp-exports", exportId.ToString()) is { } export ? Json(export) : Results.NotFound()).RequireAuthorization();

        // SupportServiceClient.GetUploadUrl: where the app uploads its logs for support (azurite).
        app.MapGet("support/upload-url", async (string? token, Blobs blobs) =>
            Json(await blobs.BlobUrl("support", $"{Guid.NewGuid():N}-{token}.zip", write: true))).RequireAuthorization();

        // ApplicationServiceClient.SendEmail: the mail is kept, not sent.
        app.MapPost("application/email", async (HttpRequest request, Store store) =>
        {
            store.Put("emails", await Body(request));
            return Results.Ok();
        }).RequireAuthorization();
    }
}
