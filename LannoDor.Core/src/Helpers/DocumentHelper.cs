/*
 * Builds localized display text for a document's revision. It also repairs lists where several
 * revisions of one document are flagged as current: the newest one is kept, and the others are
 * cleared in the repository and dropped from the list it returns.
 */
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Helpers;

public static class DocumentHelper
{
    public static string GetSheetNameAndRevision(Document document)
    {
        string revisionText = GetFormattedRevision(document);
        return string.IsNullOrWhiteSpace(revisionText) ? document.DisplayName : document.DisplayName + " (" + revisionText + ")";
    }

    public static string GetFormattedRevision(Document document)
    {
        return string.IsNullOrWhiteSpace(document.RevisionName) ? string.Empty : GetDisplayableRevisionName(document.RevisionName, true);
    }

    public static string GetDisplayableRevisionName(string revisionName, bool shortened)
    {
        // The revision name fills {0} in the localized short or long pattern that the IoC
        // container's language binder supplies.
        return string.Format(Mvx.IoCProvider.Resolve<IMvxLanguageBinder>().GetText(shortened ? "displayable_revision_pattern_short" : "displayable_revision_pattern_long"), revisionName);
    }

    public static async Task<List<Document>> FixSideBySideRevisionsIfNeeded(
        IRepository<Document> documentRepo,
        List<Document> documents,
        ILogger logger,
        Guid projectId,
        Guid? folderId = null)
    {
        if (!documents.Any())
        {
            return documents;
        }

        List<Document> documentsToRemove = new();

        // An original and its revisions share the key RevisionOf ?? Id, so a group with more than
        // one entry means several revisions are showing side by side.
        var groupedByRevisionOf = documents
            .GroupBy(x => x.RevisionOf ?? x.Id)
            .Where(x => x.Count() > 1);

        foreach (var group in groupedByRevisionOf)
        {
            logger.Warn($"Issue detected: more than one revision visible in project {projectId} folder {folderId ?? Guid.Empty} for revisionKey {group.Key}.");

            // Keeps the newest VersionDate. With dates Mar, Feb and Jan, the Feb and Jan documents
            // get fixed. On equal dates the sort is stable, so the earlier list entry is kept.
            var erronouslyMarkedAsCurrent = group
                .OrderByDescending(x => x.VersionDate)
                .Skip(1);

            foreach (var erronousDoc in erronouslyMarkedAsCurrent)
            {
                logger.Warn($"---Fixing document {erronousDoc.Name} Rev. {erronousDoc.RevisionName} because it's not the latest revision (setting IsCurrentRevision = false)");
                erronousDoc.IsCurrentRevision = false;
                documentsToRemove.Add(erronousDoc);

                await documentRepo.Update(erronousDoc);
            }
        }

        // Except also drops repeated entries from the result.
        return documents.Except(documentsToRemove).ToList();
    }
}
