/*
 * Part of the project browse service: it lists recently viewed documents, pushes download progress
 * into the browse lists, and runs searches. A new search query is sanitized and published through
 * the query subject on the main thread. Then the refresh for the current context (files, favorites
 * or offline items) runs, and the context info is updated. Document search merges name matches
 * with sheet-text content matches before the shared version, tag, annotation and download filters
 * are applied.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Extensions;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService
{
	public async Task<IList<DocumentItemViewModel>> GetRecentlyViewed(Guid projectId)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);
		var recentRepo = await userDb.GetRepository<RecentlyViewedDocument>();
		var documentRepo = await userDb.GetRepository<Document>();

		List<DocumentItemViewModel> result = [];

		// Newest views come first, and the result keeps that order, minus documents no longer
		// found in the document repository.
		var recents = await recentRepo.AsQueryable()
			.Where(x => x.ProjectId == projectId)
			.OrderByDescending(x => x.DateViewed)
			.ToListAsync();

		// Download items are fetched once for every recent document id, then matched per document
		// below. A document with no match gets the default value.
		var downloadedItems = await _documentDownloadService.GetDownloadItems(projectId, recents.Select(x => x.DocumentId));
		var storageInfo = await _projectService.GetStorageInfo(projectId);

		bool isWorkflowPinsEnabled = await _deviceInfo.SupportsWorkflowPins(_featureService);

		foreach (var recent in recents)
		{
			// One repository lookup is made per recent entry.
			var document = await documentRepo.Find(recent.DocumentId);
			if (document is null)
			{
				continue;
			}

			var downloadedItem = downloadedItems.FirstOrDefault(x => x.Id == recent.DocumentId);

			// Replace "date modified" with "date viewed" for recent document tiles. This way we can
			// utilize the DocumentItemViewModel.Create factory function. It should be okay to pass a
			// timezone unaware date time as the ToString function of DateWithDateTimeTooltip will convert
			// it to local time.
			document.VersionDate = recent.DateViewed;

			var vm = DocumentItemViewModel.Create(document, storageInfo, downloadedItem);
			vm.IsWorkflowPinsEnabled = isWorkflowPinsEnabled;

			result.Add(vm);
		}

		return result;
	}

	private async Task HandleOfflineItemsContext(CancellationToken ct, Context context)
	{
		await RefreshOfflineItems(context, ct);
		await UpdateContextInfo(context);
	}

	public ObservableList<SelectableOfflineItemViewModel> GetObservableOfflineItems() => _offlineItems;

	/// <summary>
	/// Both the count and the size total fall back to 0 while the offline list is null.
	/// </summary>
	private int NbItems => _offlineItems?.Count ?? 0;

	private long TotalSizeInKb => _offlineItems?.Sum(item => item.SizeInKb) ?? 0;

	private void UpdateDownloadProgress(DownloadedItem item)
	{
		// This is not awaited, so the offline list update runs alongside the synchronous status
		// update below.
		UpdateOfflineItem(item)
			.FireAndForget();

		// Documents and folders share the main item list. Any other type only reaches the offline
		// list.
		switch (item.Type)
		{
			case ItemType.Document:
			case ItemType.Folder:
				UpdateDownloadStatus(_items, item);
				break;
			case ItemType.Favorite:
				UpdateDownloadStatus(_favoriteItems, item);
				break;
		}
	}

	private async Task UpdateOfflineItem(DownloadedItem item)
	{
		// The lock serializes this with every other holder of _offlineItemsLoadingLock.
		using (await _offlineItemsLoadingLock.LockAsync())
		{
			var itemViewModel = _offlineItems?
				.FirstOrDefault(i => i.GetId() == item.Id);

			if (itemViewModel != null)
			{
				itemViewModel.OfflineItem = item;
			}
		}
	}

	private void UpdateDownloadStatus(IEnumerable<SelectableDownloadableItemViewModel> items, DownloadedItem item)
	{
		// Only items flagged IsOffline get the new status. A null list changes nothing.
		var itemViewModel = items?
			.FirstOrDefault(i => i.IsOffline && i.GetId() == item.Id);

		if (itemViewModel != null)
		{
			itemViewModel.DownloadStatus = item.Status;
		}
	}

	public Task UpdateSearchQuery(CancellationToken ct, string value, SearchLocationSettings searchSettings = null, bool forceSearch = false)
		=> UpdateSearchQuery(ct, _currentContext, value, searchSettings, forceSearch);

	private async Task UpdateSearchQuery(CancellationToken ct, Context context, string value, SearchLocationSettings settings = null, bool forceSearch = false)
	{
		// The check uses the sanitized form, so any value that sanitizes to the current query
		// returns early unless forceSearch is set.
		var sanitizedValue = value.LowerizedNoDiacritics();
		if (_searchQuery.Value == sanitizedValue && !forceSearch)
		{
			return;
		}

		// Publishing the query and the context refresh both run inside the main-thread delegate,
		// so the refresh follows the new query value.
		await _dispatcher.ExecuteOnMainThreadAsync(async () =>
		{
			_searchQuery.OnNext(sanitizedValue);

			if (context.IsFiles)
			{
				await UpdateSearchForFiles(ct, context, settings);
			}
			else if (context.IsFavorites)
			{
				await UpdateSearchForFavorites(ct, context);
			}
			else
			{
				await UpdateSearchForOfflineItems(ct, context);
			}
		});
	}

	/// <summary>
	/// Both queries are cleared, but no refresh is started here.
	/// </summary>
	public void ResetSearchQuery()
	{
		_searchQuery.OnNext(string.Empty);
		_favoritesSearchQuery.OnNext(string.Empty);
	}

	private async Task<IEnumerable<DocumentSearchResult>> FilterAndMergeDocumentsResults(IEnumerable<DocumentWithRowId> documents, IEnumerable<IGrouping<long, SheetTextWithKeyword>> documentContents, Guid projectId, string searchQuery, IEnumerable<SelectableVersionItemViewModel> versions, IEnumerable<SelectableTagItemViewModel> tags, IEnumerable<SelectableAnnotationItemViewModel> annotations, bool searchInNames, bool downloadedOnly = false, CancellationToken token = default)
	{
		// A null set of content matches is treated as empty.
		var contentsResults = documentContents ?? [];

		// Keys are document row ids. A duplicate group key would make ToDictionary throw.
		Dictionary<long, IEnumerable<SheetTextWithKeyword>> groupedSheetText = contentsResults
			.ToDictionary(g => g.Key, g => g.AsEnumerable());

		var comparer = new RowIdComparer<DocumentWithRowId, Document>();

		// When names are not searched, the keyword set is empty and only content matches remain.
		var keywordDocsItems = searchInNames
			? await _filterService.FilterDocuments(projectId, documents, searchQuery, versions, null, null, false, token).ConfigureAwait(false)
			: [];

		// resultCombinationStrategy - case 2.
		var keywordDocuments = new SortedSet<DocumentWithRowId>(keywordDocsItems, comparer);

		var contentDocuments = documents.Where(d => groupedSheetText.ContainsKey(d.RowId));

		token.ThrowIfCancellationRequested();

		// resultCombinationStrategy - case 3. and case 1.
		var allMatchingDocuments = keywordDocuments.Union(contentDocuments, comparer);

		// This second pass passes no query, so only the version, tag, annotation and
		// downloaded-only filters apply to the merged set.
		var filteredDocuments = await _filterService.FilterDocuments(projectId, allMatchingDocuments, null, versions, tags, annotations, downloadedOnly, token);
		token.ThrowIfCancellationRequested();

		// The content group is null for documents matched by name alone.
		return [.. filteredDocuments.Select(d =>
			new DocumentSearchResult(
				d,
				keywordDocuments.Contains(d),
				documentContents?.FirstOrDefault(s => s.Key == d.RowId)))];
	}

	private Task<bool> HasActiveKeywordSearch()
	{
		var query = GetSearchQuery();
		// The check is synchronous; the result is only wrapped in a completed task.
		return Task.FromResult(HasActiveKeywordSearch(query));
	}

	/// <summary>
	/// An empty or whitespace-only query counts as no search.
	/// </summary>
	private bool HasActiveKeywordSearch(string query) => !string.IsNullOrWhiteSpace(query);

	private bool HasActiveFilters()
	{
		return GetSelectedVersions().Any() || GetSelectedTags().Any() || GetSelectedAnnotations().Any();
	}

	private async Task UpdateSearchForFiles(CancellationToken ct, Context context, SearchLocationSettings settings = null)
	{
		await RefreshFilesAndFolders(ct, context, false, settings);

		await UpdateContextInfo(context);
	}

	private async Task UpdateSearchForFavorites(CancellationToken ct, Context context)
	{
		await RefreshFavorites(ct, context);

		await UpdateContextInfo(context);
	}

	private async Task UpdateSearchForOfflineItems(CancellationToken ct, Context context)
	{
		await RefreshOfflineItems(context, ct);

		await UpdateContextInfo(context);
	}

	private async Task UpdateContextInfoForSearch()
	{
		// The counts come from the current item list. For example, 2 folders and 5 documents give
		// two pluralized localized strings joined by a comma.
		var foldersCount = _items.OfType<FolderItemViewModel>().Count();
		var documentsCount = _items.OfType<DocumentItemViewModel>().Count();
		var foldersCountString = string.Format(LocalizePlural("x_folder", foldersCount), foldersCount);
		var documentsCountString = string.Format(LocalizePlural("x_document", documentsCount), documentsCount);

		var description = $"{foldersCountString}, {documentsCountString}";

		await SetNewContextInfo(description);
	}
}
