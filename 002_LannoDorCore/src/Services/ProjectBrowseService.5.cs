using System.Collections.Concurrent;
using System.Reactive.Linq;
using Diacritics.Extensions;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using SettingsConstants = LannoDor.Settings.Constants;

namespace LannoDor.Core.Services;

/// <summary>
/// A class for browsing projects in which offline projects may be present.
/// </summary>
public partial class ProjectBrowseService : IProjectBrowseService
{
    private async Task<List<DocumentItemViewModel>> CreateDocumentItemModelWithOfflineInfo(Guid projectId,
        IEnumerable<DocumentSearchResult> documents, CancellationToken token)
    {
        var storageInfo = await _storageService.GetStorageInfo().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Downloaded items are loaded only when storage reports this project. Otherwise no
        // document is marked offline.
        var downloadedItems =
            storageInfo.HasProjects && storageInfo.LannoDorProjects.TryGetValue(projectId, out var downloadedItem)
            ? await _offlineStorageService.GetDownloadedItems(projectId.ToString()).ConfigureAwait(false)
            : [];

        token.ThrowIfCancellationRequested();

        var displayDescription = await EnableDocumentDescriptionSearchResult(projectId).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Workflow pins need the workflow permission at both project and company level.
        var isWorkflowPinsEnabled = (await _settingService.GetProjectPermission(projectId).ConfigureAwait(false))
            .IsWorkflowEnabled && (await _settingService.GetCompanyPermission(projectId).ConfigureAwait(false))
                .IsWorkflowEnabled;
        token.ThrowIfCancellationRequested();

        // Items are added from parallel workers, so the order of the returned list does not follow
        // the input order.
        var concurrentVms = new ConcurrentBag<DocumentItemViewModel>();

        var options = new ParallelOptions() { CancellationToken = token };
        await Task.Run(() => Parallel.ForEach(documents, options, (d, cancellationToken) =>
        {
            var vm = CreateDocumentItemModelWithOfflineInfo(d,
                downloadedItems.FirstOrDefault(i => i.Id == d.Document.Id), storageInfo, displayDescription,
                _issueTrackingService.DocumentHasIssues(d.Document.RevisionOf ?? d.Document.Id));
            vm.IsWorkflowPinsEnabled = isWorkflowPinsEnabled;
            concurrentVms.Add(vm);
        }), token).ConfigureAwait(false);

        return [.. concurrentVms];
    }

    public async Task SetFavorites(Context context, IEnumerable<FavoriteItemViewModel> items,
        CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The context update is not awaited. The favorite list and header are updated right
            // away, without waiting for it.
            SetContext(context).FireAndForget();
            _favoriteItems.Clear();
            _favoriteItems.AddRange(items);

            _contextLoaded.OnNext(context);
            await UpdateContextInfo(context);
            // Replacing the serial disposable drops the subscription to the previous favorites'
            // selection changes.
            _itemsSelectedChangeSubcription.Disposable = SubscribeToSelectedChanged(
                items.Select(x => x.SelectedChanged()), _ => UpdateContextInfo().FireAndForget());
        }
        catch (OperationCanceledException)
        {
            // It's fine to ignore this exception, as it is thrown when the operation is cancelled.
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }

    private async Task UpdateSearchQuery(string? dirtyValue, CancellationToken ct)
    {
        try
        {
            // Queries are compared without accents and in lower case, so "Été" and "ete" produce
            // the same search text.
            var sanitizedValue = dirtyValue.RemoveDiacritics().ToLower();
            var context = Context;
            // Context and settings are captured before the throttle wait, so the search uses the
            // values current when this keystroke arrived.
            var settings = ((IProjectBrowseService)this).VersionLoadCached.SearchLocationSettings;

            // Clear old items before querying. Otherwise, result view is displaying the old ones while loading current result.
            _items.Clear();
            // Pushing the sanitized text into the subject is what the throttle below observes.
            // This must happen after the clear so the loading view starts empty.
            _searchQuery.OnNext(sanitizedValue);

            try
            {
                // Throttle waits until the query subject has been quiet for the throttle delay,
                // and Take(1) completes after that one value. A later keystroke therefore
                // supersedes this call's value, and every pending call receives the latest text,
                // not its own.
                var value = await _searchQuery.Throttle(SettingsConstants.SearchThrottleDelay).Take(1);

                ct.ThrowIfCancellationRequested();
                // An empty query shows the normal context header instead of the searching
                // indicator.
                if (!string.IsNullOrEmpty(value))
                {
                    await SetNewContextInfo(Localize("searching"), "icon_loading");
                }
                else
                {
                    await UpdateContextInfo(context);
                }

                ct.ThrowIfCancellationRequested();

                await UpdateSearch(ct, context, settings);
            }
            catch (OperationCanceledException)
            {
                // It's fine to ignore this exception, as it is thrown when the operation is cancelled.
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }
}
