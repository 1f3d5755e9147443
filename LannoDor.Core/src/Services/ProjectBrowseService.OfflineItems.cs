/*
 * Rebuilds the offline list of a project from the items downloaded for it. Each favorite, folder
 * and document is looked up and wrapped in a view model, then filtered by the current search query
 * and sorted. Under a lock it swaps the list and rewires selection tracking. It then announces the
 * context and fills in sizes, favorites first and folders second, refreshing the context info
 * after each step.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using static LannoDor.Client.Entities.ItemType;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
{
    public async Task RefreshOfflineItems(
        Context context, 
        CancellationToken ct)
    {
        // A null context and an empty project id both lead to the ArgumentException below.
        var projectId = context?.ProjectId ?? Guid.Empty;
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("ProjectId of current context is invalid. Is Empty.");
        }

        OfflineFavoriteItemViewModel[] favoriteVms;
        OfflineFolderItemViewModel[] folderVms;

        // Protect LoadOfflineItems and ReplaceAll of _offlineItems
        using (await _offlineItemsLoadingLock.LockAsync(ct))
        {
            // Load downloaded items
            var downloadedItems = (await _documentService.GetOfflineItems(projectId)).ToList();
            // Cancellation here leaves the lock through the using block, and the list is left
            // untouched.
            ct.ThrowIfCancellationRequested();

            // Create Favorite View Models
            var favoriteTasks = downloadedItems
                .Where(x => x.Type == ItemType.Favorite)
                .Select(async x =>
                {
                    var favorite = await _favoriteQueryService.GetFavorite(x.Id);
                    return OfflineFavoriteItemViewModel.Create(favorite, x);
                })
                .ToArray();

            // Create Folder View Models
            var folderTasks = downloadedItems
                .Where(x => x.Type == ItemType.Folder)
                .Select(async x =>
                {
                    var folder = await _folderService.GetSimpleFolder(x.Id, null);
                    return OfflineFolderItemViewModel.Create(folder, x);
                })
                .ToArray();

            // Create Document View Models
            var documentTasks = downloadedItems
                .Where(x => x.Type == ItemType.Document)
                .Select(async x =>
                {
                    var document = await _documentService.GetDocument(x.Id, null);
                    return OfflineDocumentItemViewModel.Create(document, x);
                })
                .ToArray();

            // ToArray has already started every lookup above, so favorite, folder and document
            // lookups run concurrently; if any throws, the await rethrows it and _offlineItems
            // stays as it was.
            favoriteVms = (await Task.WhenAll(favoriteTasks))
                .ToArray();
            folderVms = (await Task.WhenAll(folderTasks))
                .ToArray();
            var documentVms = (await Task.WhenAll(documentTasks))
                .ToArray();

            // This check comes only after all lookups finish, so cancellation does not stop
            // lookups that are already running.
            ct.ThrowIfCancellationRequested();

            // Filter by Search
            var query = await _searchQuery.Take(1);
            favoriteVms = favoriteVms.FilterBySearchPatterns(query);
            folderVms = folderVms.FilterBySearchPatterns(query);
            documentVms = documentVms.FilterBySearchPatterns(query);

            ct.ThrowIfCancellationRequested();

            // Load Project to get DocumentOrderPatterns
            var project = await _projectService.GetSimpleProject(projectId);
            // Sort Items by Document order or Name
            var newOfflineItems = favoriteVms.OrderBy(v => v.GetName())
                .Cast<SelectableOfflineItemViewModel>()
                .Concat(folderVms.OrderBy(v => v.GetName()))
                .Concat(documentVms.SortByPatternsAndName(d => d.Document?.Name, project.DocumentOrderPatterns))
                .ToList();

            ct.ThrowIfCancellationRequested();

            // Update summary if an item is selected

            _itemsSelectedChangeSubcription.Disposable =
                SubscribeToSelectedChanged(
                    newOfflineItems.Select(x => x.SelectedChanged()), 
                    _ => UpdateContextInfo().FireAndForget());

            SetContext(context)
                .FireAndForget();

            // The list holds favorites, then folders, then documents; favorites and folders are
            // ordered by name, and documents by the project's order patterns and then by name.
            _offlineItems.ReplaceAll(newOfflineItems);
        }

        // Raised after the lock is released and before any size is known.
        _contextLoaded.OnNext(context);

        ct.ThrowIfCancellationRequested();

        // Sizes are computed concurrently for all favorites, and the context info is refreshed
        // once they finish and again after the folders, so totals appear in two steps.
        _ = await favoriteVms
            .Select(async vm => await vm.CalculateSizeAsync())
            .ToArray()
            .WhenAll(ct);

        ct.ThrowIfCancellationRequested();

        UpdateContextInfo(context).FireAndForget();

        _ = await folderVms
            .Select(async vm => await vm.CalculateSizeAsync())
            .ToArray()
            .WhenAll(ct);

        ct.ThrowIfCancellationRequested();

        UpdateContextInfo(context).FireAndForget();
    }
}
