/*
 * Builds and applies the offline view of the browse service. GetOfflineContext turns downloaded
 * parent items into a Context holding favorites, folders and documents, each sorted by name. For
 * an offline context, SetContextToOffline adds those items to AllProjectItems and stops continuous
 * sync. For an online context, it resets offline downloads and restores pin and offline
 * visibility. ChangeOfflineContext sets the context and reruns UpdateContextInfo whenever an
 * offline item's selection changes.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using static LannoDor.Core.Extensions.TaskExtensions;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService
{
    private IDisposable? _offlineItemsSelectedChangedSubcription;
    [ReportingSource(EnableAutomaticExceptionReporting = false)]
    public async Task ChangeOfflineContext(Context? context)
    {
        try
        {
            FireAndForget(SetContext(context!));

            // The items are copied once, so the subscription and the deselect loop below work on
            // the same set.
            var items = OfflineItems.ToArray();
            ((IObservable<Unit>[])[.. items.Select(x => x.SelectedChanged())])
                .CombineLatest()
                .Skip(1)
                .AsyncSubscribe(async (_) => await UpdateContextInfo(context), token: _cancellationTokenSource.Token);

            await UpdateContextInfo(context);

            foreach (var item in items)
            {
                item.Selected = false; // important to refresh pin and selected commands
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }

    private static async Task<Context> GetOfflineContext(
        Database.IRepository<DownloadedItem> downloadedItemRepository,
        CancellationToken cancellationToken = default,
        string? searchQuery = null)
    {
        // Create runs again in each of the three OfType passes, because list is a lazy sequence
        // that is never materialized. Items it cannot map are dropped.
        var downloadedItems = await GetMobileDownloadedParentItems(downloadedItemRepository, cancellationToken, searchQuery);

        var list = downloadedItems.Select(Create).Where(x => x != null).Select(x => x!);

        // Favorites and folders sort by AsSortableBusinessName, while documents sort by their raw
        // Name.
        return new Context(
                   offlineDownloadedFavorites: [.. list.OfType<OfflineFavoriteItemViewModel>().OrderBy(f => f.Favorite?.Name.AsSortableBusinessName())],
                   offlineDownloadedFolders: [.. list.OfType<OfflineFolderItemViewModel>().OrderBy(f => f.Folder?.Name.AsSortableBusinessName())],
                   offlineDownloadedDocuments: [.. list.OfType<OfflineDocumentItemViewModel>().OrderBy(d => d.Document?.Name)],
                   searchQuery);
    }

    private async Task SetContextToOffline(Context context)
    {
        var isOffline = context.IsOffline;

        try
        {
            var storageInfo = await _storageService.GetMobileStorageInfo();

            if (isOffline)
            {
                foreach (var projectItem in AllOfflineDownloads)
                {
                    projectItem.StorageInfo = storageInfo;
                    projectItem.SetIsPinVisible(false);
                    projectItem.SetIsOfflineVisible(false);
                }

                // Favorites and folders get a size calculator as well as storage info; documents
                // get only storage info.
                foreach (var x in context.OfflineDownloadedFavorites!)
                {
                    x.CalculateSize = async (vm) => await vm.CalculateSizeAsync();
                    x.StorageInfo = storageInfo;
                    AllProjectItems.Add(x);
                }

                foreach (var x in context.OfflineDownloadedFolders!)
                {
                    x.CalculateSize = async (vm) => await vm.CalculateSizeAsync();
                    x.StorageInfo = storageInfo;
                    AllProjectItems.Add(x);
                }

                foreach (var x in context.OfflineDownloadedDocuments!)
                {
                    x.StorageInfo = storageInfo;
                    AllProjectItems.Add(x);
                }

                // Continuous sync is stopped only on the offline branch; the online branch leaves
                // it alone.
                _projectContinuousSyncService.StopContinuousSync();
            }
            else // container has been just opened
            {
                foreach (var downloadItem in AllOfflineDownloads)
                {
                    downloadItem.Selected = false;
                    downloadItem.IsDownloading = false;

                    // Only document downloads carry state over: the project document with the same
                    // id takes the download's IsDownloaded flag and DownloadExecutionItem.
                    if (downloadItem.Type is ItemType.Document)
                    {
                        var realItem = AllProjectItems.OfType<SelectableDocumentItemViewModel>().FirstOrDefault(d => d.Document?.Id == downloadItem.DownloadedItem?.Id);
                        if (realItem != null)
                        {
                            realItem.IsDownloaded = downloadItem.IsDownloaded;
                            realItem.DownloadExecutionItem = downloadItem.DownloadExecutionItem;
                        }
                    }
                }

                // Every project item is made visible again with pin and offline actions shown,
                // undoing the hiding applied on the offline branch.
                foreach (var projectItem in AllProjectItems.ToArray())
                {
                    projectItem.SetIsVisible(true);
                    projectItem.StorageInfo = storageInfo;
                    projectItem.SetIsPinVisible(true);
                    projectItem.SetIsOfflineVisible(true);
                }
            }
            // Both branches finish by refreshing the context info; an error is logged with its
            // full text and not rethrown.
            await UpdateContextInfo(context);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Error, new LogContext(ex.Message, nameof(ProjectBrowseService), nameof(SetContextToOffline)), ex.ToString());
        }
    }
}
