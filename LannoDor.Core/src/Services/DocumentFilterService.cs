/*
 * Narrows a project's document list through optional stages applied in order: downloaded-only,
 * search text, annotation filters and tag filters. Then it keeps one document per revision chain,
 * preferring the newest selected version. The downloaded and tag stages query the signed-in user's
 * database, and the other stages work in memory on the documents passed in. Cancellation is
 * checked between stages, and each stage only filters the existing instances, so results are
 * always objects from the input.
 */
using System.Collections.Concurrent;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using LannoDor.Database.Extensions;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public class DocumentFilterService(
    IAccountService accountService,
    IDatabaseService databaseService)
{
    private readonly IAccountService _accountService = accountService;
    private readonly IDatabaseService _db = databaseService;

    /// <summary>
    /// The input is cast to Document, run through the main overload, and cast back. The cast back
    /// succeeds because every stage returns the same instances it was given.
    /// </summary>
    public Task<IEnumerable<DocumentWithRowId>> FilterDocuments(
        Guid projectId,
        IEnumerable<DocumentWithRowId> documents,
        string? searchQuery,
        IEnumerable<SelectableVersionItemViewModel>? versions,
        IEnumerable<SelectableTagItemViewModel>? tags,
        IEnumerable<SelectableAnnotationItemViewModel>? annotations,
        bool downloadedOnly,
        CancellationToken token)
        => FilterDocuments(projectId, documents.Cast<Document>(), searchQuery, versions, tags, annotations, downloadedOnly, token)
            .ContinueWith(t => t.Result.Cast<DocumentWithRowId>(), token);

    public async Task<IEnumerable<Document>> FilterDocuments(
        Guid projectId,
        IEnumerable<Document> documents,
        string? searchQuery,
        IEnumerable<SelectableVersionItemViewModel>? versions,
        IEnumerable<SelectableTagItemViewModel>? tags,
        IEnumerable<SelectableAnnotationItemViewModel>? annotations,
        bool downloadedOnly = false,
        CancellationToken token = default)
    {
        // Empty input returns at once, before any database query is made.
        if (documents.None())
        {
            return [];
        }

        if (downloadedOnly)
        {
            documents = await GetDownloadedDocuments(projectId, documents);
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            documents = documents.FilterBySearchPatterns(searchQuery);
        }
        // Cancellation is checked between stages so a cancelled call can stop before the database
        // work for tags starts.
        token.ThrowIfCancellationRequested();

        if (annotations?.Any() == true)
        {
            documents = GetAnnotatedDocuments(documents, annotations);
        }

        if (tags?.Any() == true)
        {
            documents = await GetTaggedDocuments(projectId, documents, tags);
        }
        token.ThrowIfCancellationRequested();

        // With no selected versions, every version found among the remaining documents is used
        // instead. Duplicates are removed by the comparer.
        if (versions.None())
        {
            var versionsOfAllFilteredDocuments = documents.Select(x => new SelectableVersionItemViewModel { Id = x.VersionSetId, VersionDate = x.VersionDate, VersionName = x.VersionName });
            versions = versionsOfAllFilteredDocuments.Distinct(new SelectableVersionComparer());
        }

        if (!versions.Any())
        {
            return [];
        }

        token.ThrowIfCancellationRequested();

        // Keyed by RevisionOf, or by Id for an original. The first document added for a key is
        // kept.
        var uniqueRevisionDocumentsMap = new ConcurrentDictionary<Guid, Document>();
        var documentsByVersion = documents.GroupBy(d => d.VersionSetId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Versions go newest first, so a newer version's revision claims the key before older
        // ones. For example, if one document has revisions in a newer and an older version, only
        // the newer one is returned. Within one version, the parallel loop gives no order for
        // which duplicate wins.
        foreach (var version in versions.OrderByDescending(x => x.VersionDate))
        {
            // FirstOrDefault gives a default pair with a null Value when no remaining document has
            // this version id. Safe() is applied to it before the loop.
            var versionDocs = documentsByVersion.FirstOrDefault(d => d.Key == version.Id).Value.Safe();
            await Task.Run(() => Parallel.ForEach(versionDocs, doc => uniqueRevisionDocumentsMap.TryAdd(doc.RevisionOf ?? doc.Id, doc)), token);
        }
        token.ThrowIfCancellationRequested();
        return uniqueRevisionDocumentsMap.Values;
    }

    private async Task<IEnumerable<Document>> GetTaggedDocuments(Guid projectId, IEnumerable<Document> documents, IEnumerable<SelectableTagItemViewModel>? tags)
    {
        var ids = await GetDocumentIdsWithTags(projectId, tags);
        var documentIdsContainingTheseTags = ids;
        // Ids from several tag batches may repeat, which does not affect Contains.
        return documents.Where(x => documentIdsContainingTheseTags.Contains(x.Id));
    }

    private static IEnumerable<Document> GetAnnotatedDocuments(IEnumerable<Document> documents, IEnumerable<SelectableAnnotationItemViewModel>? annotations)
    {
        var filters = annotations?.Select(a => a.Filter);
        var hasMyAnnotations = filters?.Contains(AnnotationFilter.MyAnnotations) == true;
        var didNotAnnotate = filters?.Contains(AnnotationFilter.DidNotAnnotate) == true;
        var hasSharedAnnotations = filters?.Contains(AnnotationFilter.SharedAnnotations) == true;
        var hasPublicAnnotations = filters?.Contains(AnnotationFilter.PublicAnnotations) == true;
        // The chosen filters are combined with OR. Selecting both MyAnnotations and DidNotAnnotate
        // therefore matches every document.
        return documents
            .Where(d => (hasMyAnnotations && d.HasMyAnnotations
                        || (hasSharedAnnotations && d.HasSharedAnnotations)
                        || (hasPublicAnnotations && d.HasPublicAnnotations)
                        || (didNotAnnotate && !d.HasMyAnnotations)));
    }

    private async Task<IEnumerable<Document>> GetDownloadedDocuments(Guid projectId, IEnumerable<Document> documents)
    {
        // Needs a signed-in account, because Account is dereferenced with the null-forgiving
        // operator.
        var userDb = await _db.GetUserDatabase(_accountService.Account!);
        var downloadedRepo = await userDb.GetRepository<DownloadedItem>();
        var docIds = documents.Select(d => d.Id);
        // Only items for this project, of document type and marked Downloaded, whose ids are among
        // the input documents, are fetched.
        var downloadedItems = await downloadedRepo.List(item =>
            item.ProjectId == projectId &&
            item.Status == DownloadStatus.Downloaded &&
            item.Type == ItemType.Document &&
            docIds.Contains(item.Id));
        return documents.Where(x => downloadedItems.Any(item => item.Id == x.Id));
    }

    private async Task<List<Guid>> GetDocumentIdsWithTags(Guid projectId, IEnumerable<SelectableTagItemViewModel>? tags)
    {
        var userDb = await _db.GetUserDatabase(_accountService.Account!);
        var tagRepo = await userDb.GetRepository<Tag>();
        var allResults = new List<Guid>();

        // Tags are queried in batches of QueryLimit, so each SQL statement has a bounded number of
        // parameters. Results from all batches are appended.
        foreach (var batch in tags!.Split(Constants.Repository.QueryLimit))
        {
            var tagNames = batch.Select(t => t.TagName);
            var query = BuildTagQuery(tagNames);
            // projectId comes first to fill the ProjectId placeholder, and the tag names follow in
            // the order of the IN placeholders.
            var args = new List<object> { projectId };
            args.AddRange(tagNames);
            allResults.AddRange((await tagRepo.FromSql(query, args.ToArray())).Select(t => t.DocumentId));
        }

        return allResults;
    }

    private string BuildTagQuery(IEnumerable<string> tagNames)
    {
        // One placeholder per tag name. For three tags this yields "?, ?, ?", so the clause
        // becomes IN (?, ?, ?).
        string placeholders = string.Join(", ", tagNames.Select(t => "?").ToArray());
        string query = "SELECT DISTINCT Tag.DocumentId FROM Tag WHERE Tag.ProjectId =? AND Tag.Name IN ({0})";
        return string.Format(query, placeholders);
    }
}
