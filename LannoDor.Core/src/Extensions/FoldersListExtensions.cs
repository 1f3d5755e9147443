/*
 * Narrows the direct children of one parent folder to those that have offline content. A folder
 * that is itself among the downloaded items is kept unchanged. Any other child is replaced by a
 * copy whose DocumentCount is the number of downloaded documents anywhere below it, and it is
 * dropped when that count is zero. The recursive counter walks the tree by matching ParentFolderId
 * against the flat folder list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Extensions
{
    public static class FoldersListExtensions
    {
        public static List<Folder> FilterFoldersWithOffline(this IEnumerable<Folder> folders, Guid? parentFolderId, IList<DownloadedItem> offlineItems)
        {
            var filteredFolders = new List<Folder>();

            // Materialized once so the recursive counter reuses the same array instead of
            // re-enumerating the source for every subfolder.
            var foldersList = folders.ToArray();

            var currentFolders = foldersList.Where(f => f.ParentFolderId == parentFolderId);

            foreach (var folder in currentFolders)
            {
                // A downloaded folder is returned as the original object, so its DocumentCount is
                // not recomputed.
                if (offlineItems.Any(item => item.Id == folder.Id))
                {
                    filteredFolders.Add(folder);
                    continue;
                }

                // Example: folder A holds 2 downloaded documents and its subfolder B holds 1, so A
                // gets a count of 3.
                var documentCount = GetRecursiveHasOfflineDocument(folder.Id, foldersList, offlineItems);
                if (documentCount > 0)
                {
                    filteredFolders.Add(new Folder
                    {
                        Id = folder.Id,
                        ParentFolderId = folder.ParentFolderId,
                        DocumentCount = documentCount,
                        IsActive = true,
                        LastModified = folder.LastModified,
                        Name = folder.Name,
                        ProjectId = folder.ProjectId
                    });
                }
            }

            return filteredFolders;
        }

        public static int GetRecursiveHasOfflineDocument(
            Guid parentFolderId,
            IList<Folder> folders,
            IList<DownloadedItem> offlineItems)
        {
            // Counts only Document-type items sitting directly in this folder; deeper levels are
            // added by the loop below.
            int results = offlineItems
                .Count(item => item.Type == ItemType.Document && item.ParentFolderId == parentFolderId);

            foreach (var folder in folders.Where(f => f.ParentFolderId == parentFolderId))
            {
                results += GetRecursiveHasOfflineDocument(
                    folder.Id,
                    folders,
                    offlineItems
                );
            }

            return results;
        }
    }
}
