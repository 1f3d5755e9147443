/*
 * Keeps the per-project sync bookkeeping rows (ProjectSync) in the user database and applies a
 * batch of incoming and removed documents to it. Each incoming revision and removed document is
 * grouped under its root document's Id. Each group is merged with its stored revisions, and one
 * active revision is marked current. Layers linked to outdated revisions are unlinked, and
 * favorites that point at them are moved to the current revision. Folder document totals are then
 * recomputed recursively, and a run cancels any unfinished earlier run through the shared
 * _folderCountToken field.
 */
using System.Diagnostics;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public partial class ProjectSyncService : IProjectSyncService
{
    /// <summary>
    /// Returns the first stored row of the ProjectList kind; when none is stored, it returns a row
    /// seeded from settings that is not yet saved, so the caller must store it.
    /// </summary>
    private async Task<ProjectSync> GetProjectListSync(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();

        var projectSyncs = await projectSyncRepo.List(x => x.ProjectSyncType == ProjectSyncType.ProjectList);

        if (projectSyncs.Any())
            return projectSyncs.First();

        return await GetProjectListSyncFromSettings(account);
    }

    /// <summary>
    /// Builds a reference holding one row per sync kind for the project, nine in all; kinds with no
    /// row found get a fresh row whose ModifiedSince is unset, so their next sync is a full one.
    /// </summary>
    private async Task<ProjectSyncReference> GetProjectSyncs(Account account, Guid projectId)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var projectSyncs = await projectSyncRepo.List(x => x.ProjectId == projectId);

        // The settings fallback runs only when the project has no stored rows at all; if even one
        // kind is stored, missing kinds are never seeded from settings.
        if (projectSyncs.None())
            projectSyncs = await GetProjectSyncsFromSettings(account, projectId);

        // The local function reads projectSyncs after the reassignment above, so it sees either
        // the stored rows or the settings-seeded ones.
        ProjectSync GetProjectSync(ProjectSyncType syncType) =>
                projectSyncs.FirstOrDefault(s => s.ProjectSyncType == syncType) ??
                CreateProjectSync(projectId, syncType);

        var reference = new ProjectSyncReference
        {
            ProjectSync = GetProjectSync(ProjectSyncType.ProjectInfo),
            FoldersSync = GetProjectSync(ProjectSyncType.Folders),
            DocumentsSync = GetProjectSync(ProjectSyncType.Documents),
            LayersSync = GetProjectSync(ProjectSyncType.Layers),
            IssuesSync = GetProjectSync(ProjectSyncType.Issues),
            DisciplineSync = GetProjectSync(ProjectSyncType.Discipline),
            PlanItemsSync = GetProjectSync(ProjectSyncType.PlanItemsList),
            PlanItemResourcesSync = GetProjectSync(ProjectSyncType.PlanItemResourcesList),
            PlanResourcesSync = GetProjectSync(ProjectSyncType.PlanResourcesList),
        };

        return reference;
    }

    /// <summary>
    /// A project list sync row (not yet stored) that starts from the modified-since value kept in
    /// the settings by earlier versions.
    /// </summary>
    private async Task<ProjectSync> GetProjectListSyncFromSettings(Account account)
    {
        var projectListSync = CreateProjectSync(null, ProjectSyncType.ProjectList);
        // The project list row and the ProjectInfo row below both read the same projects key.
        projectListSync.ModifiedSince = await GetModifiedSinceFromSettings(GetModifiedSinceKeyForProjects(account.Id));
        return projectListSync;
    }

    /// <summary>
    /// The project's sync rows (not yet stored) started from the modified-since values kept in the
    /// settings by earlier versions.
    /// </summary>
    private async Task<List<ProjectSync>> GetProjectSyncsFromSettings(Account account, Guid projectId)
    {
        // Only five kinds have settings keys, so Discipline and the three plan kinds always come
        // back as fresh rows from GetProjectSyncs in this path.
        var keys = new Dictionary<ProjectSyncType, string>
        {
            [ProjectSyncType.ProjectInfo] = GetModifiedSinceKeyForProjects(account.Id),
            [ProjectSyncType.Folders] = GetModifiedSinceKeyForFolders(account.Id),
            [ProjectSyncType.Documents] = GetModifiedSinceKeyForDocuments(account.Id),
            [ProjectSyncType.Layers] = GetModifiedSinceKeyForLayers(account.Id),
            [ProjectSyncType.Issues] = GetModifiedSinceKeyForIssues(account.Id),
        };

        var projectSyncs = new List<ProjectSync>();
        foreach (var key in keys)
        {
            var modifiedSince = await GetModifiedSinceFromSettings(key.Value);
            // A kind with no stored value gets no row here, and GetProjectSyncs then creates a
            // fresh one for it.
            if (modifiedSince != null)
            {
                var projectSync = CreateProjectSync(projectId, key.Key);
                projectSync.ModifiedSince = modifiedSince;
                projectSyncs.Add(projectSync);
            }
        }

        return projectSyncs;
    }

    /// <summary>
    /// Each call makes a new Id; a null projectId marks the account-wide project list row.
    /// </summary>
    private static ProjectSync CreateProjectSync(Guid? projectId, ProjectSyncType syncType) => new ProjectSync
    {
        Id = Guid.NewGuid(),
        ProjectId = projectId,
        ProjectSyncType = syncType,
    };

    /// <summary>
    /// The stored sync row of this kind for the project, or a new one (not yet stored) that makes
    /// the first sync a full one.
    /// </summary>
    public async Task<ProjectSync?> GetProjectSync(Guid projectId, ProjectSyncType projectSyncType)
    {
        var userDb = await _db.GetUserDatabase(_accountService.Account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var projectSyncs = await projectSyncRepo.List(x => x.ProjectId == projectId && x.ProjectSyncType == projectSyncType);
        return projectSyncs.FirstOrDefault() ?? CreateProjectSync(projectId, projectSyncType);
    }

    /// <summary>
    /// Stamps LastSuccessfullSync with the current UTC time and upserts, so it works both for
    /// stored rows and for fresh ones from GetProjectSync.
    /// </summary>
    public async Task UpdateProjectSync(IDatabaseConnection userDb, ProjectSync projectSync, byte[] rowVersion,
        DateTimeOffset? modifiedSince)
    {
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        projectSync.RowVersion = rowVersion;
        projectSync.ModifiedSince = modifiedSince;
        projectSync.LastSuccessfullSync = DateTimeOffset.UtcNow;
        await projectSyncRepo.InsertOrUpdate(projectSync);
    }

    /// <summary>
    /// Uses the payload's request date as the next modified-since value and, unlike the row-version
    /// setter below, leaves LastSuccessfullSync unchanged.
    /// </summary>
    private async Task SetProjectListSyncModifiedSince(ProjectStructure payload,
        IDatabaseConnection userDb,
        ProjectSync projectListSync)
    {
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();

        projectListSync.ModifiedSince = payload.RequestDate;
        await projectSyncRepo.InsertOrUpdate(projectListSync);
    }

    /// <summary>
    /// Accepts any ProjectSync row, not only the project list one, and records a successful sync
    /// time along with the row version.
    /// </summary>
    private async Task SetProjectListSyncRowVersion(byte[] rowVersion,
        IDatabaseConnection userDb,
        ProjectSync projectSync)
    {
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();

        projectSync.RowVersion = rowVersion;
        projectSync.LastSuccessfullSync = DateTimeOffset.UtcNow;
        await projectSyncRepo.InsertOrUpdate(projectSync);
    }

    /// <summary>
    /// Upserts active documents, deletes the removed ones, clears layer links to outdated revisions
    /// and repoints favorites, logging the time of each step from one stopwatch.
    /// </summary>
    private async Task UpdateDocumentsAndRevisions(
        Account account,
        IRepository<Document> documentRepo,
        IRepository<Layer> layerRepo,
        IList<Document> newDocuments,
        IList<Document> documentsToRemove,
        Guid projectId)
    {
        var sw = new Stopwatch();
        sw.Start();

        var previous = TimeSpan.Zero;

        var documentsToUpdate = new List<Document>();

        var comparer = new DocumentComparer();

        var layersToUpdate = new List<Layer>();
        var favoritesToUpdate = new List<FavoriteToUpdate>();

        // Only documents that are revisions of another start a group; a new root document with no
        // incoming revision is stored by the GroupJoin step further down.
        var revisions = newDocuments
            .Where(d => d.RevisionOf is not null)
            .ToList();

        // Revisions carry their root in RevisionOf and roots key on their own Id, so revisions A2
        // and A3 of A1 plus a removed A1 all land in one group with key A1.
        var documentGroups = revisions.Union(documentsToRemove)
            .GroupBy(d => d.RevisionOf ?? d.Id)
            .ToArray();

        _logger.Info($"UpdateDocumentsAndRevisions.documentGroups ({documentGroups.Length}) : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        foreach (var documentGroup in documentGroups)
        {
            var documentGroupRevisions = await PrepareDocumentGroupRevisions(documentGroup,
                                                                             newDocuments,
                                                                             documentsToRemove,
                                                                             comparer);

            // Null when every revision in the group is inactive, since only an active revision is
            // ever marked current.
            var currentRevision = documentGroupRevisions.FirstOrDefault(d => d.IsCurrentRevision);

            // Favorite lookups for all revisions in the group run concurrently, and WhenAll keeps
            // the results in revision order.
            var documentsItems = await Task.WhenAll(documentGroupRevisions.Select(async doc =>
            {
                return new DocumentItems
                {
                    Document = doc,
                    FavoriteItems = await _favoriteQueryService.GetFavoriteItemsForItem(doc.Id, account)
                };
            }));

            // Inactive revisions, the ones flagged for removal, are left out here and removed by
            // DeleteAll further down.
            documentsToUpdate.AddRange(documentGroupRevisions.Where(x => x.IsActive));

            await PrepareLayersToUpdate(layersToUpdate, layerRepo, documentGroupRevisions);

            PrepareFavoritesToUpdate(favoritesToUpdate, currentRevision, documentsItems);
        }


        var time = sw.Elapsed - previous;
        var byItem = time / Math.Max(documentGroups.Count(), 1);
        _logger.Info($"UpdateDocumentsAndRevisions.documentGroups ({documentGroups.Count()}) foreach : {time} (~{byItem} by item)");
        previous = sw.Elapsed;

        // Matches by Id to find new documents that ended up in no group, so documents outside any
        // revision group are still stored.
        var newDocumentsWithNoRevisions = newDocuments.GroupJoin(
                documentsToUpdate,
                newDocument => newDocument.Id,
                document => document.Id,
                (newDocument, documents) => new
                {
                    NewDocument = newDocument,
                    Documents = documents
                })
            .Where(item => item.Documents.Safe().Count() == 0)
            .Select(item => item.NewDocument)
            .ToList();

        _logger.Info($"UpdateDocumentsAndRevisions.newDocumentsWithNoRevisions : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        await documentRepo.InsertOrUpdateAll(documentsToUpdate);

        await documentRepo.InsertOrUpdateAll(newDocumentsWithNoRevisions);

        _logger.Info($"UpdateDocumentsAndRevisions.documentRepo InsertOrUpdateAll : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        // Runs after the upserts; removed documents were kept out of documentsToUpdate by their
        // inactive flag, so they are not written back.
        await documentRepo.DeleteAll(documentsToRemove, x => x.Id);

        _logger.Info($"UpdateDocumentsAndRevisions.documentRepo DeleteAll : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        if (layersToUpdate.Any())
        {
            await layerRepo.UpdateAll(layersToUpdate);
        }

        _logger.Info($"UpdateDocumentsAndRevisions.layerRepo.UpdateAll : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        foreach (var favoriteToUpdate in favoritesToUpdate)
        {
            // FavoriteItems is always set from a ToArray call, so it is never null here; an empty
            // array just skips the inner loop.
            foreach (var favoriteItem in favoriteToUpdate.FavoriteItems!)
            {
                await _favoriteService.UpdateDocumentEntryInFavorite(favoriteItem, favoriteToUpdate.CurrentRevision);
            }
        }

        _logger.Info($"UpdateDocumentsAndRevisions.favoritesToUpdate.foreach : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        // Neither download-service call is awaited by this method.
        _documentDownloadService.DeleteDownloadedItemsIfNeeded(account,
                documentsToRemove.Select(d => d.Id).ToArray())
            .Safe();
        _logger.Info($"UpdateDocumentsAndRevisions.DeleteDownloadedItemsIfNeeded : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        _documentDownloadService.AddOrUpdateOfflineDocumentIfNeeded(account, newDocuments, projectId).Safe();
        _logger.Info($"UpdateDocumentsAndRevisions.AddOrUpdateOfflineDocumentIfNeeded : {sw.Elapsed - previous}");
        previous = sw.Elapsed;
    }

    /// <summary>
    /// Merges a group's stored revisions with the incoming ones, flags stored copies that are being
    /// removed as inactive, and recomputes the current revision.
    /// </summary>
    private async Task<List<Document>> PrepareDocumentGroupRevisions(IGrouping<Guid, Document> documentGroup,
            IList<Document> newDocuments,
            IList<Document> documentsToRemove,
            DocumentComparer comparer)
    {
        // The group key is the root Id, so this loads every stored revision of that root.
        var currentDocuments = await _documentService.GetRevisionsForDocument(documentGroup.Key);

        var documentsPendingRemoval = currentDocuments.Join(documentsToRemove,
                current => current.Id,
                toRemove => toRemove.Id,
                (current, toRemove) => current)
            .ToList();

        // These are the stored instances, so clearing IsActive here makes the current-revision
        // pass skip them and keeps them out of documentsToUpdate.
        foreach (var documentPendingRemoval in documentsPendingRemoval)
        {
            documentPendingRemoval.IsActive = false;
        }

        // The group key is the root document's Id, so the root itself is pulled in from
        // newDocuments when it arrived in this batch. Stored copies flagged for removal come first,
        // then incoming documents, then other stored ones, so Distinct keeps the flagged copy over a
        // removal-list copy and the incoming copy over a stored one under DocumentComparer.
        var documentGroupRevisions = documentsPendingRemoval.Concat(documentGroup)
            .Concat(newDocuments.Where(d => d.Id == documentGroup.Key))
            .Concat(currentDocuments)
            .Distinct(comparer)
            .ToList();

        // Runs on the merged list, so incoming and stored revisions compete for current by version
        // date.
        UpdateIsCurrentRevisionForGroup(documentGroupRevisions);

        return documentGroupRevisions;
    }

    /// <summary>
    /// Collects layers whose ConnectedWithFolderLayerId points at any revision that is not current,
    /// inactive ones included, and clears that link; the list keeps growing across groups until one
    /// UpdateAll call.
    /// </summary>
    private async Task PrepareLayersToUpdate(List<Layer> layersToUpdate,
        IRepository<Layer> layerRepo,
        List<Document> documentGroupRevisions)
    {
        var notCurrentDocumentIds = documentGroupRevisions.Where(d => !d.IsCurrentRevision).Select(d => (Guid?)d.Id).ToList();
        // The repository overload takes the id list and a factory that builds the filter from it.
        var layersConnectedWithFolders = await layerRepo.List(notCurrentDocumentIds,
            ids => x => x.ConnectedWithFolderLayerId != null && ids.Contains(x.ConnectedWithFolderLayerId));

        foreach (var layersConnectedWithFolder in layersConnectedWithFolders)
        {
            layersConnectedWithFolder.ConnectedWithFolderLayerId = null;
            layersToUpdate.Add(layersConnectedWithFolder);
        }
    }

    /// <summary>
    /// Gathers favorite items that point at revisions that are not current, so they can be moved to
    /// the group's current revision. An entry is added for every group, even when it has no items.
    /// </summary>
    private void PrepareFavoritesToUpdate(List<FavoriteToUpdate> favoritesToUpdate,
        Document currentRevision,
        DocumentItems[] documentsItems)
    {
        var favoriteItemsForOutdatedRevisions = documentsItems
            .Where(d => d.FavoriteItems is not null &&
                        d.FavoriteItems.Any() &&
                        !d.Document.IsCurrentRevision)
            .SelectMany(d => d.FavoriteItems!)
            .ToArray();

        var favoriteToUpdate = new FavoriteToUpdate
        {
            FavoriteItems = favoriteItemsForOutdatedRevisions,
            CurrentRevision = currentRevision
        };

        if (favoriteToUpdate is not null)
        {
            favoritesToUpdate.Add(favoriteToUpdate);
        }
    }

    /// <summary>
    /// Walks revisions from newest VersionDate down, marks the first active one current and clears
    /// the flag on all others. With dates 3, 2, 1 and revision 3 inactive, revision 2 becomes
    /// current. OrderByDescending is stable, so ties keep list order.
    /// </summary>
    private static void UpdateIsCurrentRevisionForGroup(IList<Document> currentRevisionsWithoutList)
    {
        var isMarked = false;

        foreach (var revision in currentRevisionsWithoutList.OrderByDescending(r => r.VersionDate))
        {
            if (isMarked)
            {
                revision.IsCurrentRevision = false;
            }
            else if (!revision.IsActive)
            {
                revision.IsCurrentRevision = false;
            }
            else
            {
                isMarked = true;
                revision.IsCurrentRevision = true;
            }
        }
    }

    /// <summary>
    /// Cancelling the previous token first means an older run that is still counting stops before
    /// it writes, so only the latest run saves its totals.
    /// </summary>
    private async Task UpdateFolderCounts(IDatabaseConnection userDb, Guid projectId, List<Document> documents)
    {
        _folderCountToken?.Cancel();
        _folderCountToken = new CancellationTokenSource();
        var ct = _folderCountToken.Token;

        var sw = new Stopwatch();
        var previous = TimeSpan.Zero;
        sw.Start();

        _logger.Info($"UpdateFolderCounts Start");

        var projectRepo = await userDb.GetRepository<Project>();
        var folderRepo = await userDb.GetRepository<Folder>();

        if (ct.IsCancellationRequested)
        {
            return;
        }

        var project = await projectRepo.Get(p => p.Id == projectId);

        _logger.Info($"UpdateFolderCounts projectRepo.Get : {sw.Elapsed}");
        previous = sw.Elapsed;


        // Counts only current revisions of this project among the passed documents, so older
        // revisions never inflate folder totals.
        var documentsToCount = documents.Where(d => d.ProjectId == project.Id && d.IsCurrentRevision).ToList();

        _logger.Info($"UpdateFolderCounts documentRepo.List : {sw.Elapsed - previous}");
        previous = sw.Elapsed;


        var allFolders = await folderRepo.List(f => f.ProjectId == project.Id);
        _logger.Info($"UpdateFolderCounts folderRepo.List : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        // Folders whose parent is missing from this list are never reached by the recursion and
        // keep their previous count when saved.
        var rootFolders = allFolders.Where(f => f.ParentFolderId is null).ToArray();
        _logger.Info($"UpdateFolderCounts get from allFolders roots : {sw.Elapsed - previous}");
        previous = sw.Elapsed;


        foreach (var root in rootFolders)
        {
            await CountRecursive(ct, root, allFolders, documentsToCount);
        }

        _logger.Info($"CountRecursive for {allFolders.Count} folders and {documentsToCount.Count} documents : {sw.Elapsed - previous}");
        previous = sw.Elapsed;

        // CountRecursive can be cancelled by ct, so it will break partial updates
        if (ct.IsCancellationRequested)
        {
            return;
        }

        await folderRepo.UpdateAll(allFolders);

        sw.Stop();
        _logger.Info($"UpdateFolderCounts Done : {sw.Elapsed}");
    }


    /// <summary>
    /// Sets each folder's DocumentCount to its direct documents plus its subfolders' totals. A
    /// folder with 2 documents and a subfolder holding 3, which has a child holding 1, gets child
    /// 1, subfolder 4 and folder 6.
    /// </summary>
    private async Task<int> CountRecursive(CancellationToken ct, Folder folder, List<Folder> allFolders, List<Document> allDocuments)
    {
        if (ct.IsCancellationRequested)
        {
            return (0);
        }

        var directChildren = 0;
        Folder[]? directChildrenFolders = null;
        // Awaiting Task.Run with a token cancelled before the work starts throws
        // OperationCanceledException, which propagates out of UpdateFolderCounts.
        await Task.Run(() =>
        {
            directChildren = allDocuments.Count(d => d.ParentFolderId == folder.Id);
            directChildrenFolders = allFolders.Where(f => f.ParentFolderId == folder.Id).ToArray();
        }, ct);

        var numberofchildren = directChildren;

        // The assignment inside Task.Run has finished before this line, because the task is
        // awaited first.
        foreach (var item in directChildrenFolders!)
        {
            numberofchildren += await CountRecursive(ct, item, allFolders, allDocuments);
        }

        folder.DocumentCount = numberofchildren;

        return (numberofchildren);
    }

}
