/*
 * Exposes project search over documents, folders and document text by delegating to the document
 * service, and keeps three on/off switches for where to search. Each switch is a replaying
 * observable that starts as true, and the constructor starts an unawaited load of the stored
 * account settings. Until that load completes, readers see true for all three switches. Each
 * setter publishes a change to subscribers before writing it back to the account settings. The
 * search methods pass their arguments through, and the folder-tree search runs the root-level and
 * subfolder queries at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Extensions;
using LannoDor.Core.Models.Search;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.Services
{
    public class SearchService
    {
        /// <summary>
        /// Account-setting keys under which the three switches are stored; renaming one orphans any
        /// value already saved under the old key.
        /// </summary>
        private const string SearchInDocumentsNameSettingKey = "SearchInDocumentsName";
        private const string SearchInDocumentFoldersNameSettingKey = "SearchInDocumentFoldersName";
        private const string SearchInDocumentsContentSettingKey = "SearchInDocumentsContent";

        private readonly DocumentService _documentService;
        private readonly AccountService _accountService;

        /// <summary>
        /// BehaviorSubject keeps the latest value and replays it to each new subscriber, so
        /// observers and the plain getters share one source of truth.
        /// </summary>
        private readonly BehaviorSubject<bool> _searchInDocumentsName = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _searchInFoldersName = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _searchInDocumentsContent = new BehaviorSubject<bool>(true);

        public SearchService(DocumentService documentService, AccountService accountService)
        {
            _documentService = documentService;
            _accountService = accountService;

            // Not awaited, so the constructor returns with all switches still true, and any
            // failure while loading is handled only by FireAndForget.
            LoadSearchInSettings().FireAndForget();
        }

        /// <summary>
        /// Each loaded value goes through the public setter, so a stored false is published to
        /// subscribers. A stored true equals the default, so the setter's guard skips both the
        /// publish and a redundant write-back.
        /// </summary>
        private async Task LoadSearchInSettings()
        {
            SetSearchInDocumentsName(await _accountService.GetSetting<bool>(SearchInDocumentsNameSettingKey, true))
                .FireAndForget();
            SetSearchInFoldersName(await _accountService.GetSetting<bool>(SearchInDocumentFoldersNameSettingKey, true))
                .FireAndForget();
            SetSearchInDocumentsContent(await _accountService.GetSetting<bool>(SearchInDocumentsContentSettingKey, true))
                .FireAndForget();
        }

        /// <summary>
        /// Subscribers get the current value at once and then every later change.
        /// </summary>
        public IObservable<bool> GetAndObserveSearchInDocumentsName()
        {
            return _searchInDocumentsName;
        }

        public IObservable<bool> GetAndObserveSearchInFoldersName()
        {
            return _searchInFoldersName;
        }

        public IObservable<bool> GetAndObserveSearchInDocumentsContent()
        {
            return _searchInDocumentsContent;
        }

        public bool GetSearchInDocumentsName()
        {
            return _searchInDocumentsName.Value;
        }

        public bool GetSearchInFoldersName()
        {
            return _searchInFoldersName.Value;
        }

        public bool GetSearchInDocumentsContent()
        {
            return _searchInDocumentsContent.Value;
        }

        /// <summary>
        /// The guard makes repeated calls with the same value do nothing. OnNext runs before the
        /// write to the account settings, so subscribers see the change even if persisting later
        /// fails.
        /// </summary>
        public async Task SetSearchInDocumentsName(bool active)
        {
            if (active != _searchInDocumentsName.Value)
            {
                _searchInDocumentsName.OnNext(active);

                // The value is stored as the string from bool.ToString, which is "True" or
                // "False".
                await _accountService.SetSetting(SearchInDocumentsNameSettingKey, active.ToString(), false);
            }
        }

        public async Task SetSearchInFoldersName(bool active)
        {
            if (active != _searchInFoldersName.Value)
            {
                _searchInFoldersName.OnNext(active);

                await _accountService.SetSetting(SearchInDocumentFoldersNameSettingKey, active.ToString(), false);
            }
        }

        public async Task SetSearchInDocumentsContent(bool active)
        {
            if (active != _searchInDocumentsContent.Value)
            {
                _searchInDocumentsContent.OnNext(active);

                await _accountService.SetSetting(SearchInDocumentsContentSettingKey, active.ToString(), false);
            }
        }

        /// <summary>
        /// Takes a snapshot of the three switches at call time; later changes do not update the
        /// returned object.
        /// </summary>
        public SearchLocationSettings GetSearchLocationSettings()
        {
            return new SearchLocationSettings()
            {
                DocumentsName = GetSearchInDocumentsName(),
                FoldersName = GetSearchInFoldersName(),
                DocumentsContent = GetSearchInDocumentsContent(),
            };
        }

        /// <summary>
        /// Same document search as SearchFiles, but with no query, tags or annotations and
        /// downloadedOnly false, so only the project, folder, favourite and version filters apply.
        /// </summary>
        public Task<IEnumerable<DocumentWithRowId>> GetAllFilesInTree(
            Guid projectId,
            Guid? folderId,
            Guid? favoriteId,
            IEnumerable<SelectableVersionItemViewModel> versions = null,
            CancellationToken token = default)
        {
            return _documentService.SearchDocuments(
                projectId,
                folderId,
                favoriteId,
                null,
                versions,
                null,
                null,
                false,
                token);
        }

        public Task<IEnumerable<DocumentWithRowId>> SearchFiles(
            Guid projectId,
            Guid? folderId,
            Guid? favoriteId,
            string searchQuery,
            IEnumerable<SelectableVersionItemViewModel> versions,
            IEnumerable<SelectableTagItemViewModel> tags,
            IEnumerable<SelectableAnnotationItemViewModel> annotations,
            CancellationToken token,
            bool downloadedOnly = false)
        {
            return _documentService.SearchDocuments(
                projectId,
                folderId,
                favoriteId,
                searchQuery,
                versions,
                tags,
                annotations,
                downloadedOnly,
                token);
        }

        public Task<IEnumerable<Folder>> SearchFolders(
            Guid projectId,
            Guid? folderId,
            Guid? favoriteId,
            string searchQuery,
            CancellationToken token)
        {
            return _documentService.SearchFolders(
                projectId,
                folderId,
                favoriteId,
                searchQuery,
                token);
        }

        public async Task<IEnumerable<SheetTextWithKeyword>> SearchDocumentContent(
            Guid projectId,
            Guid documentId,
            string searchQuery,
            CancellationToken token)
        {
            // Restricts the content search to the single document by passing its id and no folder
            // set.
            var searchResult = await _documentService.SearchDocumentContent(
                projectId,
                new SearchPatterns(searchQuery),
                documentId,
                null,
                null,
                token);

            // Flattens the grouped hits into one materialized list; a null result from the service
            // stays null.
            return searchResult?.SelectMany(g => g).ToList();
        }

        public async Task<IEnumerable<IGrouping<long, SheetTextWithKeyword>>> SearchDocumentContent(
            Guid projectId,
            Guid? folderId,
            string searchQuery,
            CancellationToken token)
        {
            // Stays null when no folder is given, so no folder set is passed to the content
            // search.
            SortedSet<Guid?> searchFolderIds = null;
            if (folderId.HasValue)
            {
                // Collects the ids of the folder's subfolders; f?.Id turns a null entry into a
                // null id instead of throwing.
                var folderIds = (await _documentService.GetAllSubfoldersOfFolder(projectId, folderId.GetValueOrDefault(), true, default)
                    .ConfigureAwait(false))
                    .Select(f => f?.Id);

                // The sorted set drops duplicate ids, so each folder appears once in the filter.
                searchFolderIds = new SortedSet<Guid?>(folderIds);
            }

            // Unlike the single-document overload, this returns the service's grouping by a long
            // key unchanged.
            return await _documentService.SearchDocumentContent(
                projectId,
                new SearchPatterns(searchQuery),
                null,
                searchFolderIds,
                null,
                token)
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Splits the search into documents directly in the folder and matches found in its
        /// subfolders, and returns both in one result.
        /// </summary>
        public async Task<SearchResult> SearchFolderTreeForDocuments(
            Guid projectId,
            Guid? folderId,
            Guid? favoriteId,
            string searchQuery,
            IEnumerable<SelectableVersionItemViewModel> versions,
            IEnumerable<SelectableTagItemViewModel> tags,
            IEnumerable<SelectableAnnotationItemViewModel> annotations,
            CancellationToken token,
            bool downloadedOnly = false)
        {
            var result = new SearchResult();

            // This call and the next start before anything is awaited, so the two queries run
            // concurrently.
            var matchedDocuments = _documentService.FindMatchingDocumentsAtRootOfFolder(
                projectId,
                folderId,
                favoriteId,
                searchQuery,
                versions,
                tags,
                annotations,
                token,
                downloadedOnly);

            var matchedFolders = _documentService.FindMatchingDocumentsInSubfoldersOfFolder(
                projectId,
                folderId,
                favoriteId,
                searchQuery,
                versions,
                tags,
                annotations,
                token,
                downloadedOnly);

            // Typed as Task[] so both task types can be waited on together; the typed variables
            // are kept for reading results afterwards.
            var allTasks = new Task[] { matchedDocuments, matchedFolders };

            // WhenAll here is an extension that also takes the token.
            await allTasks.WhenAll(token);

            // Stops before reading results if cancellation was requested while waiting.
            token.ThrowIfCancellationRequested();

            // Both tasks are already complete here, so awaiting only unwraps results or rethrows a
            // fault. Select is lazy, so each enumeration of Documents creates new
            // DocumentSearchResult objects.
            result.Documents = (await matchedDocuments)
                .Select(d => new DocumentSearchResult(d, true, null));

            // Assigns the subfolder task's result as is, with no wrapping.
            result.Folders = await matchedFolders;

            return result;
        }
    }
}
