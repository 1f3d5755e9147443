/*
 * Deletes the local records tied to a set of deleted projects, and carries stored values onto
 * incoming documents and folders before they are saved. CleanDeletedProjects drives the cleanup.
 * It works through per-area helpers, repositories and other services in a fixed sequence against
 * the user database, then the optional search database, and ends with downloaded items. Document
 * cleanup runs first because the ids of the Document rows it deletes are what clear the
 * document-keyed tables. InnerUpdateTags inserts tags and publishes a TagsUpdatedMessage for each
 * affected project.
 */
namespace LannoDor.Core.Services;

using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Database;
using LannoDor.Database.Entities;
using Version = LannoDor.Client.Entities.Version;
using User = LannoDor.Database.Entities.User;
using SharedAccessSignature = LannoDor.Database.Entities.SharedAccessSignature;

public partial class ProjectSyncService : IProjectSyncService
{
    /// <summary>
    /// Every step receives the same projectIds and enumerates it again, so a deferred sequence is
    /// re-evaluated by each repository call. Each step is awaited in turn, and an exception from
    /// any step stops the steps after it.
    /// </summary>
    private async Task CleanDeletedProjects(
        Account account, IDatabaseConnection userDb, IDatabaseConnection? searchDb, IEnumerable<Guid> projectIds)
    {
        // This step returns nothing, but inside it the deleted Document rows supply the ids for
        // hyperlink, sync-info and setting cleanup.
        await CleanDocumentsForDeletedProjects(userDb, projectIds);

        var versionRepo = await userDb.GetRepository<Version>();
        await versionRepo.DeleteProjectRelatedItems(projectIds);

        var tagRepo = await userDb.GetRepository<Tag>();
        await tagRepo.DeleteProjectRelatedItems(projectIds);

        var licensedModulesRepo = await userDb.GetRepository<LicensedModules>();
        await licensedModulesRepo.DeleteProjectRelatedItems(projectIds, licensedModules => licensedModules.ProjectId);

        await CleanAnnotationsForDeletedProjects(userDb, projectIds);
        await CleanFavoritesForDeletedProjects(userDb, projectIds);
        await CleanIssuesForDeletedProjects(userDb, projectIds);
        // The daily report, workflow and smart path services each clean their own data for the
        // same project ids.
        await _dailyReportService.CleanDeletedProjects(projectIds);
        await _workflowService.CleanDeletedProjects(projectIds);
        await _smartPathService.CleanDeletedProjects(projectIds);

        await DeletePlanOfProjects(userDb, projectIds);

        var userRepo = await userDb.GetRepository<User>();
        await userRepo.DeleteProjectRelatedItems(projectIds);

        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        await DeleteProjectSyncs(projectSyncRepo, projectIds);

        var projectSettingsRepo = await userDb.GetRepository<ProjectSettings>();
        await DeleteProjectSettings(projectSettingsRepo, projectIds);

        var sasRepo = await userDb.GetRepository<SharedAccessSignature>();
        await sasRepo.DeleteProjectRelatedItems(projectIds, sas => sas.ProjectId);

        // Sheet text is kept in a separate full-text database, so this step is skipped when no
        // search connection is supplied.
        if (searchDb != null)
        {
            await CleanSheetTextForDeletedProjects(userDb, searchDb, projectIds)
                .Safe("Unable to clean sheet text for deleted projects");
        }

        // Downloaded items are only listed here. Their ids go, together with the account, to the
        // document download service, which handles the removal.
        await CleanDownloadedItemsForDeletedProjects(account, userDb, projectIds);
    }

    private async Task CleanDocumentsForDeletedProjects(IDatabaseConnection userDb, IEnumerable<Guid> projectIds)
    {
        var folderRepo = await userDb.GetRepository<Folder>();
        await folderRepo.DeleteProjectRelatedItems(projectIds);

        var documentRepo = await userDb.GetRepository<Document>();
        // DeleteProjectRelatedItems returns the rows it removed. Their ids are materialised once
        // with ToArray, so the four document-keyed deletions below reuse one array instead of
        // querying again.
        var deletedDocuments = await documentRepo.DeleteProjectRelatedItems(projectIds);
        var deletedDocumentIds = deletedDocuments.Select(d => d.Id).ToArray();

        var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
        await hyperlinkRepo.DeleteDocumentRelatedItems(deletedDocumentIds);

        var docHyperlinkSyncRepo = await userDb.GetRepository<DocumentSmartlinkSyncInfo>();
        await docHyperlinkSyncRepo.DeleteDocumentRelatedItems(deletedDocumentIds, s => s.DocumentId);

        var docLayerSyncRepo = await userDb.GetRepository<DocumentLayerSyncInfo>();
        await docLayerSyncRepo.DeleteDocumentRelatedItems(deletedDocumentIds, s => s.DocumentId);

        var recentlyViewedDocumentRepo = await userDb.GetRepository<RecentlyViewedDocument>();
        await recentlyViewedDocumentRepo.DeleteProjectRelatedItems(projectIds, r => r.DocumentId);

        var documentSettingsRepo = await userDb.GetRepository<DocumentSetting>();
        await documentSettingsRepo.DeleteDocumentRelatedItems(deletedDocumentIds, d => d.DocumentId);
    }

    /// <summary>
    /// Deletes folder layers, layers, annotation groups and annotations for the projects, in that
    /// order.
    /// </summary>
    private async Task CleanAnnotationsForDeletedProjects(IDatabaseConnection userDb, IEnumerable<Guid> projectIds)
    {
        var folderLayerRepo = await userDb.GetRepository<FolderLayer>();
        await folderLayerRepo.DeleteProjectRelatedItems(projectIds);
        var layerRepo = await userDb.GetRepository<Layer>();
        await layerRepo.DeleteProjectRelatedItems(projectIds);

        var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();
        await annotationGroupRepo.DeleteProjectRelatedItems(projectIds);

        var annotationRepo = await userDb.GetRepository<Annotation>();
        await annotationRepo.DeleteProjectRelatedItems(projectIds);
    }

    private async Task CleanFavoritesForDeletedProjects(IDatabaseConnection userDb, IEnumerable<Guid> projectIds)
    {
        var favoriteRepo = await userDb.GetRepository<Favorite>();
        await favoriteRepo.DeleteProjectRelatedItems(projectIds);

        var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
        await favoriteItemRepo.DeleteProjectRelatedItems(projectIds);
    }

    /// <summary>
    /// Removes issues first, then each issue lookup table (category, type, location, custom field,
    /// custom value), all filtered by project id.
    /// </summary>
    private async Task CleanIssuesForDeletedProjects(IDatabaseConnection userDb, IEnumerable<Guid> projectIds)
    {
        var issueRepo = await userDb.GetRepository<Issue>();
        await issueRepo.DeleteProjectRelatedItems(projectIds);

        var issueCategory = await userDb.GetRepository<IssueCategory>();
        await issueCategory.DeleteProjectRelatedItems(projectIds);

        var issueType = await userDb.GetRepository<IssueType>();
        await issueType.DeleteProjectRelatedItems(projectIds);

        var issueLocation = await userDb.GetRepository<IssueLocation>();
        await issueLocation.DeleteProjectRelatedItems(projectIds);

        var issueCustomField = await userDb.GetRepository<IssueCustomField>();
        await issueCustomField.DeleteProjectRelatedItems(projectIds);

        var issueCustomValue = await userDb.GetRepository<IssueCustomValue>();
        await issueCustomValue.DeleteProjectRelatedItems(projectIds);
    }

    private async Task CleanDownloadedItemsForDeletedProjects(
        Account account, IDatabaseConnection userDb, IEnumerable<Guid> projectIds)
    {
        var downloadedItemRepo = await userDb.GetRepository<DownloadedItem>();
        var downloadedItemsToDelete =
            await downloadedItemRepo.List(projectIds, ids => x => ids.Contains(x.ProjectId));

        await _documentDownloadService.DeleteDownloadedItemsIfNeeded(
            account,
            downloadedItemsToDelete.Select(i => i.Id).ToArray());
    }

    private async Task CleanSheetTextForDeletedProjects(
        IDatabaseConnection userDb, IDatabaseConnection searchDb, IEnumerable<Guid> projectIds)
    {
        var projectRepo = await userDb.GetRepository<Project>();
        // Sheet text rows are keyed by the project's row id, not its Guid. The Project rows are
        // therefore read from the user database to map each Guid to its RowId.
        var projectRowIds = await projectRepo.ListWithRowIds<ProjectWithRowId, Guid>(projectIds, ids => p => ids.Contains(p.Id));

        var sheetTextRepo = await searchDb.GetFTSRepository<SheetText>();
        // The row ids are boxed to object and matched against the ProjectRowId column of the
        // full-text table.
        await sheetTextRepo.DeleteAll(projectRowIds.Select(p => (object)p.RowId).ToList(), "ProjectRowId");
    }

    private async Task DeleteProjectSyncs(IRepository<ProjectSync> repository, IEnumerable<Guid> projectIds)
    {
        // The filter compares against ProjectSync.ProjectId as Guid?, so the ids are cast to
        // nullable before the lookup. The matching rows are then deleted by their own Id.
        var projectSyncsToRemove = await repository.List(projectIds.Select(id => (Guid?)id), projectIds => s => projectIds.Contains(s.ProjectId));
        await repository.DeleteAll(projectSyncsToRemove, s => s.Id);
    }

    private async Task DeleteProjectSettings(
        IRepository<ProjectSettings> projectSettingsRepo, IEnumerable<Guid> projectIds)
    {
        // Settings rows are found by ProjectId and deleted using the same ProjectId as their key.
        var settings = await projectSettingsRepo.List(projectIds, ids => s => ids.Contains(s.ProjectId));
        await projectSettingsRepo.DeleteAll(settings, s => s.ProjectId);
    }

    /// <summary>
    /// Loads the stored rows that match the incoming document ids in one query. Incoming documents
    /// flagged IsDeleted, and those with no stored row, are left unchanged. An empty list returns
    /// before any query.
    /// </summary>
    private async Task PrepareDocumentsForAddOrUpdate(IRepository<Document> documentRepo, IList<Document> documents)
    {
        if (documents.None())
        {
            return;
        }

        var documentIds = documents.Select(d => d.Id).ToArray();
        var existingDocuments = await documentRepo.List(documentIds, guids => d => guids.Contains(d.Id));

        foreach (var document in documents.Where(d => !d.IsDeleted)
                     .ToList())
        {
            var existingDocument = existingDocuments.FirstOrDefault(d => d.Id == document.Id);
            if (existingDocument != null)
            {
                // Revision and version fields always come from the stored row, replacing whatever
                // the incoming document carried.
                document.IsCurrentRevision = existingDocument.IsCurrentRevision;
                document.VersionDate = existingDocument.VersionDate;
                document.VersionName = existingDocument.VersionName;
                UpdateDocumentTextExtracted(document, existingDocument);
                UpdateDocumentHyperlinkExtracted(document, existingDocument);
                UpdateDocumentMeasureUnitType(document, existingDocument);
            }
        }
    }

    /// <summary>
    /// Loads the stored folders in one query and copies DocumentCount from each match onto the
    /// incoming folder. Deleted folders and folders not yet stored keep their incoming count.
    /// </summary>
    private async Task PrepareFoldersForUpdate(IRepository<Folder> folderRepo, IList<Folder> folders)
    {
        if (folders.None())
        {
            return;
        }

        var folderIds = folders.Select(d => d.Id).ToArray();
        var existingFolders = await folderRepo.List(folderIds, guids => d => guids.Contains(d.Id));

        foreach (var folder in folders.Where(d => !d.IsDeleted)
                     .ToList())
        {
            var existingFolder = existingFolders.FirstOrDefault(d => d.Id == folder.Id);
            if (existingFolder != null)
            {
                folder.DocumentCount = existingFolder.DocumentCount;
            }
        }
    }

    /// <summary>
    /// Only applies when the incoming document reports extracted text. A changed TextExtractedOn,
    /// or no stored row, clears IsTextSaved; an unchanged timestamp keeps the stored flag. For
    /// example, stored T1/true with incoming T2 gives false, while incoming T1 gives true.
    /// </summary>
    private void UpdateDocumentTextExtracted(Document document, Document? existingDocument)
    {
        if (!document.TextExtracted)
        {
            return;
        }

        if (existingDocument == null || existingDocument.TextExtractedOn != document.TextExtractedOn)
        {
            document.IsTextSaved = false;
        }
        else
        {
            document.IsTextSaved = existingDocument.IsTextSaved;
        }
    }

    /// <summary>
    /// Gated by HyperlinksParsed but compared on HyperlinksExtractedOn. A different timestamp, or
    /// no stored row, clears IsHyperlinkSaved; an equal one copies the stored flag.
    /// </summary>
    private void UpdateDocumentHyperlinkExtracted(Document document, Document? existingDocument)
    {
        if (!document.HyperlinksParsed)
        {
            return;
        }

        if (existingDocument == null || existingDocument.HyperlinksExtractedOn != document.HyperlinksExtractedOn)
        {
            document.IsHyperlinkSaved = false;
        }
        else
        {
            document.IsHyperlinkSaved = existingDocument.IsHyperlinkSaved;
        }
    }

    private void UpdateDocumentMeasureUnitType(Document document, Document? existingDocument)
    {
        // The incoming MeasureUnitType is always replaced: by the stored value when a stored row
        // exists, otherwise by Unknown.
        document.MeasureUnitType = existingDocument?.MeasureUnitType ?? DisplayUnitType.Unknown;
    }

    private async Task InsertTags(IRepository<Tag> repository, IEnumerable<Document> documents)
    {
        // Materialised once so that the emptiness check and tag extraction see the same items.
        // When there are no documents, nothing is inserted and no message is published.
        var documentsToUpdate = documents.ToArray();
        if (documentsToUpdate.None())
        {
            return;
        }

        var tags = GetTagsFromDocuments(documentsToUpdate);
        await InnerUpdateTags(repository, tags);
    }

    private async Task InnerUpdateTags(
        IRepository<Tag> repository, IList<Tag> tags, IEnumerable<Guid>? projectIdsToNotify = null)
    {
        // Starts from a copy of the caller's project ids, so the caller's sequence is not
        // modified. Those projects are notified even when the tag list is empty.
        var affectedProjects = projectIdsToNotify?.ToList() ?? [];
        if (tags.Any())
        {
            await repository.InsertAll(tags);
            // Project ids of the inserted tags are merged into the list through AddDistinctRange.
            affectedProjects.AddDistinctRange(tags.Select(v => v.ProjectId)
                .Distinct()
                .ToArray());
        }

        // One message is published per project in the list. For example, with notify list [A] and
        // tags in B, messages go out for A and then B.
        foreach (var projectId in affectedProjects)
        {
            _messenger.Publish(new TagsUpdatedMessage(this, projectId));
        }
    }
}
