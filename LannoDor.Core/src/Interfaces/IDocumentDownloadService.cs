using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;
using Document = LannoDor.Client.Entities.Document;
using Folder = LannoDor.Client.Entities.Folder;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using MvvmCross.Localization;
using System.Reactive.Linq;
using System.Linq;
using Diacritics.Extensions;
using LannoDor.Core.Extensions;
using System.IO.Compression;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.Interfaces
{
    /// <summary>
    /// Contract for offline downloads: records, progress, deletion, retries and on-disk paths.
    /// </summary>
    public interface IDocumentDownloadService
    {
        string OfflineFolderPath { get; }
        IMvxLanguageBinder TextSource { get; }
        /// <summary>
        /// The key is the project id and the value the number of items still downloading for it.
        /// </summary>
        public KeyValuePair<Guid, int> CurrentlyDownloadingCount { get; }
        string Localize(string key);
        /// <summary>
        /// Checks, for the given account, that downloads recorded as available are still present on
        /// disk.
        /// </summary>
        Task ValidateDownloadsAvailabilityOnDisk(Account account);
        /// <summary>
        /// The account parameter is optional.
        /// </summary>
        Task<DownloadedItem> GetDownloadItem(Guid id, Account account = null);
        IObservable<DownloadedItem> ObserveProgressChanged();
        /// <summary>
        /// Emits the same project id and count pair exposed by CurrentlyDownloadingCount.
        /// </summary>
        IObservable<KeyValuePair<Guid, int>> ObserveCurrentlyDownloadingCount();
        Task<IList<DownloadedItem>> GetDownloadItems(Guid projectId, IEnumerable<Guid> ids, ItemType itemType = ItemType.Document);
        /// <summary>
        /// Pushes the current count for the project to ObserveCurrentlyDownloadingCount
        /// subscribers.
        /// </summary>
        Task NotifyCurrentlyDownloadingCount(Guid projectId);
        /// <summary>
        /// Returns the nearest ancestor of the folder that is kept offline, if any.
        /// </summary>
        Task<DownloadedItem> GetFirstOfflineParent(Folder folder, Account account);
        Task HandleFileDownloaded(Account account, Guid documentId, string filePath);
        /// <summary>
        /// Deletes the downloaded item with the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="force">force to remove root folder</param>
        /// <returns>
        /// A <see cref="System.Threading.Tasks.Task" /> representing the asynchronous operation.
        /// </returns>
        Task<DocumentDownloadResult> DeleteDownloadedItemIfNeeded(Guid id, bool force = false);
        /// <summary>
        /// Set forceDelete to remove items even when they would otherwise be kept; suspendSync
        /// defaults to true.
        /// </summary>
        Task<DocumentDownloadResult> DeleteDownloadedItemsIfNeeded(Account account, IEnumerable<Guid> itemIds, bool forceDelete = false, bool suspendSync = true);
        /// <summary>
        /// Removes items kept offline for the favorite with the given id.
        /// </summary>
        Task DeleteDownloadedFavoriteItemsIfNeeded(Account account, Guid projectId, IEnumerable<Guid> itemIds, Guid favoriteId);
        /// <summary>
        /// Gets the file path from archive.
        /// </summary>
        /// <param name="documentId">The document identifier.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        string GetFilePathFromArchive(Guid documentId, string fileName);
        /// <summary>
        /// The local path where the document's file is kept.
        /// </summary>
        string GetFilePath(Document document);
        Task<bool> IsDocumentProcessed(Guid id);
        /// <summary>
        /// Validates the selection before download; its result is what
        /// AddItemsToOfflineForAddingToFavorite expects.
        /// </summary>
        Task<MakeAvailableOfflineValidation> GetOfflineDocumentsWithValidation(IEnumerable<SelectableDownloadableItemViewModel> items, Guid projectId, IEnumerable<Guid> favorites = null, Guid? rootId = null);
        /// <summary>
        /// Takes the validation result from GetOfflineDocumentsWithValidation for the same items.
        /// </summary>
        Task AddItemsToOfflineForAddingToFavorite(Guid projectId, IEnumerable<Guid> favoriteIds, IEnumerable<SelectableDownloadableItemViewModel> itemsToDownload, MakeAvailableOfflineValidation validationResult, bool suspendSync = true);
        /// <summary>
        /// Links the folder under parentDownloadedItem so parent progress can be rolled up.
        /// </summary>
        Task AddFolderToOffline(Folder folder, DownloadedItem parentDownloadedItem);
        /// <summary>
        /// Adds the items to offline.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="itemsToAddToOffline">The items to add to offline.</param>
        /// <returns></returns>
        Task AddItemsToOffline(Guid projectId, IList<SelectableDownloadableItemViewModel> itemsToAddToOffline, DocumentWithTilesState[] documentsWithTilesState, bool suspendSync = true);
        /// <summary>
        /// Updates the parent and roo progress and status.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="documents">The documents.</param>
        /// <returns></returns>
        Task UpdateParentAndRooProgressAndStatus(IRepository<DownloadedItem> repository, IEnumerable<DownloadedItem> documents);
        /// <summary>
        /// Restarts the download.
        /// </summary>
        /// <returns></returns>
        Task RestartDownload();
        /// <summary>
        /// Restarts the download.
        /// </summary>
        /// <param name="documents">The documents.</param>
        /// <param name="account">The account.</param>
        /// <returns></returns>
        Task RestartDownload(IList<DownloadedItem> documents, Account account);
        /// <summary>
        /// Forces to retry downloading all corrupted documents related to given project.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        Task ForceRetryAllDownloads(Guid projectId);
        /// <summary>
        /// Retries the download.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="url">The URL.</param>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        Task RetryDownload(Account account, string url, Guid id);
        /// <summary>
        /// Starts the download task for document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="storageInfo">The storage info.</param>
        /// <returns></returns>
        Task StartDownloadTaskForDocument(Document document, StorageInfo storageInfo);
        /// <summary>
        /// Gets the offline file path from URL.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="documentId">The document identifier.</param>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        string GetOfflineFilePathFromUrl(Account account, Guid documentId, string url);
        /// <summary>
        /// Adds the or remove offline folders if needed.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="deltaFolders">The delta folders.</param>
        /// <returns></returns>
        Task AddOrRemoveOfflineFoldersIfNeeded(Account account, IEnumerable<Folder> deltaFolders);
        /// <summary>
        /// Adds the or update offline document if needed.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="documents">The documents.</param>
        /// <returns></returns>
        Task AddOrUpdateOfflineDocumentIfNeeded(Account account, IEnumerable<Document> documents, Guid projectId);
    }
}
