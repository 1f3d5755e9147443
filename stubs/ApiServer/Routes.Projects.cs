// Stand-in for the backend's project routes: ProjectServiceClient (project list, sync metadata,
// the per-entity row-version syncs, storage signatures, licensed modules) and the generic
// create/read/update/delete of project entities that the other clients send.
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    /// <summary>
    /// Collections (as the routes name them) and the entity name the sync metadata gives each,
    /// as ProjectSyncService looks them up.
    /// </summary>
    private static readonly Dictionary<string, string> SyncEntityNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["folders"] = "FolderDTO",
        ["documents"] = "DocumentDTO",
        ["versions"] = "VersionDTO",
        ["disciplines"] = "DisciplineDTO",
        ["issues"] = "IssueDTO",
        ["issue-categories"] = "IssueCategoryDTO",
        ["issue-types"] = "IssueTypeDTO",
        ["issue-locations"] = "IssueLocationDTO",
        ["issue-priorities"] = "IssuePriorityDTO",
        ["issue-custom-fields"] = "IssueCustomFieldDTO",
        ["issue-custom-values"] = "IssueCustomValueDTO",
        ["document-annotations-info"] = "AnnotatedDocumentInfoDTO",
        ["issue-history"] = "IssueHistoryDTO",
        ["issue-files"] = "IssueFileDTO",
        ["issue-tasks"] = "IssueTaskDTO",
        ["issue-comments"] = "IssueCommentDTO",
        ["issue-photos"] = "IssuePhotoDTO",
        ["plan/items"] = "PlanItemSyncDTO",
        ["plan/item-resources"] = "PlanItemResourceSyncDTO",
        ["plan/resources"] = "PlanResourceSyncDTO",
    };

    private static bool InProject(JsonObject entity, string projectId) => Store.Matches(entity, "ProjectId", projectId);

    /// <summary>A project with the storage account its documents are in (azurite).</summary>
    private static JsonObject WithStorage(JsonObject project, Blobs blobs)
    {
        project["StorageUrl"] = blobs.StorageUri.ToString();
        return project;
    }

    /// <summary>The user's role in a project, as the seed's Roles (email to ProjectRole number) names it; none: not a member.</summary>
    private static int RoleOf(JsonObject project, SeedUser? user)
    {
        var roles = project["Roles"] as JsonObject;
        var role = roles?.FirstOrDefault(r => string.Equals(r.Key, user?.Email, StringComparison.OrdinalIgnoreCase)).Value;
        return role is JsonValue v && v.TryGetValue<int>(out var number) ? number : 0;
    }

    /// <summary>A project as the user sees it: with its storage and the user's role, without the other members' roles.</summary>
    internal static JsonObject ForUser(JsonObject project, SeedUser? user, Blobs blobs)
    {
        project["ProjectRole"] = RoleOf(project, user);
        project.Remove("Roles");
        return WithStorage(project, blobs);
    }

    internal static bool IsMember(JsonObject project, SeedUser? user) => RoleOf(project, user) > 0;

    private static void MapProjects(WebApplication app)
    {
        // ProjectServiceClient.GetOrganizationsProjects: every project of the seeded organization.
        app.MapGet("projects", (HttpContext context, int? page, int? pageSize, Store store, Blobs blobs) =>
        {
            var user = CurrentUser(context);
            return Page(store.List("projects", p => IsMember(p, user)).Select(p => ForUser(p, user, blobs)), page ?? 1, pageSize ?? 100);
        }).RequireAuthorization();

        app.MapGet("project/{projectId:guid}", (HttpContext context, Guid projectId, Store store, Blobs blobs) =>
            store.Find("projects", projectId.ToString()) is { } project && IsMember(project, CurrentUser(context))
                ? Json(ForUser(project, CurrentUser(context), blobs)) : Results.NotFound()).RequireAuthorization();

        // ProjectServiceClient.GetProjectSyncMetadata: per entity, how many rows changed after the
        // given row version; from no row version on, every entity is synced in full.
        app.MapGet("project/{projectId:guid}/sync/metadata", (Guid projectId, HttpRequest request, Store store) =>
        {
            var start = Store.ParseRowVersion(request.Query["startRowVersion"]);
            var end = store.CurrentRowVersion;
            var id = projectId.ToString();
            var entities = new JsonArray();
            var scheduler = NoLicensedModules()["Scheduler"]!.GetValue<bool>();
            foreach (var (collection, name) in SyncEntityNames)
            {
                // Without the Scheduler licence the plan is left out, as the backend does.
                if (!scheduler && collection.StartsWith("plan/")) continue;
                var count = store.List(collection, e => InProject(e, id), start ?? 0, end, includeDeleted: start is not null).Count;
                entities.Add(new JsonObject { ["Name"] = name, ["Count"] = count, ["FullSync"] = false });
                if (name == "IssueDTO")
                {
                    // The issues' own sync reads its count under the projection's name.
                    entities.Add(new JsonObject { ["Name"] = "IssueProjectionDTO", ["Count"] = count, ["FullSync"] = false });
                }
            }
            return Json(new JsonObject
            {
                ["ForceFullSync"] = start is null,
                ["EndRowVersion"] = Store.RowVersionToBase64(end),
                ["Entities"] = entities,
            });
        }).RequireAuthorization();

        // The per-entity syncs: project/{id}/{collection}/sync and project/{id}/{group}/{collection}/sync.
        app.MapGet("project/{projectId:guid}/{collection}/sync", (Guid projectId, string collection, HttpRequest request, Store store) =>
            Sync(store, request, collection, e => InProject(e, projectId.ToString()))).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/{group}/{collection}/sync", (Guid projectId, string group, string collection, HttpRequest request, Store store) =>
            Sync(store, request, $"{group}/{collection}", e => InProject(e, projectId.ToString()))).RequireAuthorization();

        // ProjectServiceClient.GetSharedAccessSignature and ...ForResourceUploadBlob: SAS tokens
        // for the project's container in azurite, made with the project's processed documents in it.
        app.MapGet("project/{projectId:guid}/sas", async (Guid projectId, Blobs blobs, Store store) =>
            Json((await blobs.ContainerSas(Blobs.ProjectContainer(projectId), false, Blobs.ProcessedDocuments(projectId, store))).Token)).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/sas/upload", async (Guid projectId, Blobs blobs, Store store) =>
            Json((await blobs.ContainerSas(Blobs.ProjectContainer(projectId), true, Blobs.ProcessedDocuments(projectId, store))).Token)).RequireAuthorization();

        // ProjectServiceClient.GetLicensedModules: the stand-in grants no licensed module.
        app.MapGet("project/{projectId:guid}/licensed-modules", () => Json(NoLicensedModules())).RequireAuthorization();

        // ProjectServiceClient.GetUsersForProject: every user of the organization.
        app.MapGet("project/{projectId:guid}/users", (Guid projectId, Store store) =>
        {
            var project = store.Find("projects", projectId.ToString());
            if (project is null) return Results.NotFound();
            return Json(new JsonArray(store.Seed.Users.Where(u => IsMember(project, u)).Select(u => (JsonNode)new JsonObject
            {
                ["Id"] = u.Id,
                ["UserProjectRelationId"] = u.Id,
                ["Email"] = u.Email,
                ["FirstName"] = u.FirstName,
                ["LastName"] = u.LastName,
                ["ProjectRole"] = RoleOf(project, u),
                ["IsActive"] = true,
                ["IsInvitePending"] = false,
            }).ToArray()));
        }).RequireAuthorization();

        // AnnotationServiceClient: the folder layers, and the layers and annotations on photos,
        // changed after the given row version (all without one).
        app.MapGet("project/{projectId:guid}/annotations/folder-layers", (Guid projectId, string? rowVersion, Store store) =>
        {
            var after = Store.ParseRowVersion(rowVersion);
            return Json(new JsonObject
            {
                ["FolderLayers"] = new JsonArray(store.List("folder-layers", e => InProject(e, projectId.ToString()), after ?? 0, includeDeleted: after is not null)
                    .Select(e => (JsonNode)e).ToArray()),
                ["RowVersion"] = Store.RowVersionToBase64(store.CurrentRowVersion),
                ["RequestDate"] = DateTimeOffset.UtcNow,
            });
        }).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/annotations/photos", (Guid projectId, string? rowVersion, Store store) =>
        {
            var after = Store.ParseRowVersion(rowVersion);
            JsonArray Of(string collection) => new(store.List(collection, e => InProject(e, projectId.ToString()), after ?? 0, includeDeleted: after is not null)
                .Select(e => (JsonNode)e).ToArray());
            return Json(new JsonObject
            {
                ["Layers"] = Of("photo-layers"),
                ["Annotations"] = Of("photo-annotations"),
                ["RowVersion"] = Store.RowVersionToBase64(store.CurrentRowVersion),
                ["RequestDate"] = DateTimeOffset.UtcNow,
            });
        }).RequireAuthorization();

        // Project entities that clients create, read, change and delete; kept, and sent back in
        // later syncs with a new row version.
        app.MapGet("project/{projectId:guid}/{collection}", (Guid projectId, string collection, Store store) =>
            Json(new JsonArray(store.List(collection, e => InProject(e, projectId.ToString())).Select(e => (JsonNode)e).ToArray()))).RequireAuthorization();
        app.MapGet("project/{projectId:guid}/{collection}/{id}", (Guid projectId, string collection, string id, Store store) =>
            store.Find(collection, id) is { } entity && InProject(entity, projectId.ToString()) ? Json(entity) : Results.NotFound()).RequireAuthorization();
        app.MapPost("project/{projectId:guid}/{collection}", async (Guid projectId, string collection, HttpRequest request, Store store) =>
        {
            var body = await Body(request);
            body["ProjectId"] = projectId;
            body["IsActive"] ??= true;
            return Json(store.Put(collection, body));
        }).RequireAuthorization();
        app.MapPut("project/{projectId:guid}/{collection}/{id}", async (Guid projectId, string collection, string id, HttpRequest request, Store store) =>
        {
            var body = await Body(request);
            body["Id"] = id;
            body["ProjectId"] = projectId;
            return Json(store.Put(collection, body));
        }).RequireAuthorization();
        app.MapDelete("project/{projectId:guid}/{collection}/{id}", (Guid projectId, string collection, string id, Store store) =>
            store.Delete(collection, id) is { } deleted ? Json(deleted) : Results.NotFound()).RequireAuthorization();
    }
}
