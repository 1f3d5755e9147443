using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Search;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Shared;
using LannoDor.Database;
using LannoDor.Logging;
using Document = LannoDor.Client.Entities.Document;
using Folder = LannoDor.Client.Entities.Folder;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace LannoDor.Core.Interfaces
{
    /// <summary>
    /// Interface IDocumentService
    /// </summary>
    public interface IDocumentService
    {
        /// <summary>
        /// The optional account is passed with the lookup.
        /// </summary>
        Task<Document> GetDocument(Guid id, Account account = null);

        /// <summary>
        /// Set includeDownloadStatus to also load each document's offline state.
        /// </summary>
        Task<List<Document>> GetDocuments(IEnumerable<Guid> documentIds, Account account = null, bool includeDownloadStatus = false);

        /// <summary>
        /// The result maps each given document id to its current revision.
        /// </summary>
        Task<Dictionary<Guid, Document>> GetCurrentRevisionForDocuments(IEnumerable<Guid> documentIds, Account account = null, bool includeDownloadStatus = false);

        /// <summary>
        /// Returns the document together with its row id, the same type SearchDocuments returns.
        /// </summary>
        Task<DocumentWithRowId> GetDocumentWithRowId(Guid id, Account account = null);

        /// <summary>
        /// Gets the folder documents.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <returns></returns>
        Task<IEnumerable<Document>> GetFolderDocuments(Guid projectId, Guid? folderId);

        /// <summary>
        /// Gets the folder and sub folder documents.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <returns></returns>
        Task<IEnumerable<Document>> GetFolderAndSubFolderDocuments(Guid projectId, Guid folderId);

        /// <summary>
        /// Gets the folder and sub folder filtered documents.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="searchQuery">The search query.</param>
        /// <param name="versions">The versions.</param>
        /// <param name="tags">The tags.</param>
        /// <param name="annotations">The annotations.</param>
        /// <returns></returns>
        Task<IEnumerable<Document>> GetFolderAndSubFolderFilteredDocuments(Guid projectId, Guid folderId, string searchQuery, IEnumerable<SelectableVersionItemViewModel> versions, IEnumerable<SelectableTagItemViewModel> tags, IEnumerable<SelectableAnnotationItemViewModel> annotations);

        /// <summary>
        /// Gets all parent folder ids for a list of documents using the Path column
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="documentIds">The document IDs.</param>
        /// <returns>list of parent folder IDs</returns>
        Task<IEnumerable<Guid?>> GetParentFolderIds(Guid projectId, IEnumerable<Guid> documentIds);

        /// <summary>
        /// Returns the document's folder path as text.
        /// </summary>
        Task<string> GetDocumentPath(Guid id);

        Task<List<Tag>> GetDocumentTags(Guid id);

        /// <summary>
        /// Search for folders and documents after a search query
        /// </summary>
        /// <param name="projectId">the project id</param>
        /// <param name="folderId">the current folder id</param>
        /// <param name="favoriteId">the current favorite id</param>
        /// <param name="searchQuery">the search query</param>
        /// <param name="versions"></param>
        /// <param name="tags"></param>
        /// <param name="annotations"></param>
        /// <param name="downloadedOnly">Indicates whether we want to filter results to only include downloaded items</param>
        /// <returns>list of document id and parent folder id tuples that match the query</returns>
        Task<IEnumerable<DocumentWithRowId>> SearchDocuments(Guid projectId, Guid? folderId, Guid? favoriteId, string searchQuery, IEnumerable<SelectableVersionItemViewModel> versions, IEnumerable<SelectableTagItemViewModel> tags, IEnumerable<SelectableAnnotationItemViewModel> annotations, bool downloadedOnly, CancellationToken token);


        /// <summary>
        /// Finds the matching documents at root of folder.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="favoriteId">The favorite id.</param>
        /// <param name="searchQuery">The search query.</param>
        /// <param name="versions">The versions.</param>
        /// <param name="tags">The tags.</param>
        /// <param name="annotations">The annotations.</param>
        /// <param name="token">The token.</param>
        /// <param name="downloadedOnly">Indicates whether we want to show only downloaded items</param>
        /// <returns></returns>
        Task<IEnumerable<Document>> FindMatchingDocumentsAtRootOfFolder(Guid projectId, Guid? folderId, Guid? favoriteId, string searchQuery, IEnumerable<SelectableVersionItemViewModel> versions, IEnumerable<SelectableTagItemViewModel> tags, IEnumerable<SelectableAnnotationItemViewModel> annotations, CancellationToken token, bool downloadedOnly);

        /// <summary>
        /// Search for document content after a search query
        /// </summary>
        /// <param name="projectId">the project id</param>
        /// <param name="searchPatterns">the search patterns based on the search query, e.g. for highlighting search terms and stripping html markup</param>
        /// <param name="documentId">the optional document id to only search in this document; if no documentId is passed then it searches in all documents in the folder</param>
        /// <param name="folderIds">the folder ids to search in; if no folderIds are passed then it only searches in the given documentId</param>
        /// <param name="pageIndex">the optional page index to only search in that given page</param>
        /// <param name="token">cancellation token</param>
        /// <returns></returns>
        Task<IEnumerable<IGrouping<long, SheetTextWithKeyword>>> SearchDocumentContent(Guid projectId, SearchPatterns searchPatterns, Guid? documentId = null, SortedSet<Guid?> folderIds = null, int? pageIndex = null, CancellationToken token = default);

        /// <summary>
        /// Search for folders and documents after a search query
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="favoriteId">The favorite id.</param>
        /// <param name="searchQuery">The search query.</param>
        /// <param name="token">cancellation token</param>
        /// <returns>folders</returns>
        Task<IEnumerable<Folder>> SearchFolders(Guid projectId, Guid? folderId, Guid? favoriteId, string searchQuery, CancellationToken token);

        /// <param name="id"></param>
        /// <param name="unitType"></param>
        /// <returns></returns>
        Task UpdateMeasureUnitType(Guid id, DisplayUnitType unitType);

        /// <summary>
        /// Finds the matching documents in subfolders of folder.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="favoriteId">The favorite id.</param>
        /// <param name="searchQuery">The search query.</param>
        /// <param name="versions">The versions.</param>
        /// <param name="tags">The tags.</param>
        /// <param name="annotations">The annotations.</param>
        /// <param name="token">The token.</param>
        /// <param name="downloadedOnly">Indicates whether we only want to see downloaded items</param>
        /// <returns></returns>
        Task<IEnumerable<Folder>> FindMatchingDocumentsInSubfoldersOfFolder(Guid projectId, Guid? folderId, Guid? favoriteId, string searchQuery, IEnumerable<SelectableVersionItemViewModel> versions, IEnumerable<SelectableTagItemViewModel> tags, IEnumerable<SelectableAnnotationItemViewModel> annotations, CancellationToken token, bool downloadedOnly);

        /// <summary>
        /// Gets all subfolders of folder.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="folderId">The folder id.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns></returns>
        Task<IEnumerable<Folder>> GetAllSubfoldersOfFolder(Guid projectId, Guid folderId, bool addInitialFolder = false, CancellationToken token = default);

        /// <summary>
        /// Works on a project folder list already in memory, avoiding a database read;
        /// addInitialFolder adds the starting folder to the result.
        /// </summary>
        IEnumerable<Folder> GetAllSubfoldersOfFolder(List<Folder> projectFolders, Guid folderId, bool addInitialFolder = false, CancellationToken token = default);

        /// <summary>
        /// Same as the overload above but starts from a folder object instead of an id.
        /// </summary>
        IEnumerable<Folder> GetAllSubfoldersOfFolder(List<Folder> projectFolders, Folder root, bool addInitialFolder = false, CancellationToken token = default);
        /// <summary>
        /// Returns every revision stored for the document.
        /// </summary>
        Task<IEnumerable<Document>> GetRevisionsForDocument(Guid documentId);

        /// <summary>
        /// Gets the offline items.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <returns></returns>
        Task<IEnumerable<DownloadedItem>> GetOfflineItems(Guid projectId);

        /// <summary>
        /// Adds to recently viewed.
        /// </summary>
        /// <param name="documentId">The document id.</param>
        /// <param name="projectId">The project id.</param>
        Task AddToRecentlyViewed(Guid documentId, Guid projectId);

        /// <summary>
        /// Gets all downloaded document items document ids.
        /// </summary>
        /// <returns></returns>
        Task<IList<Guid>> GetAllDownloadedItemsDocumentIds();

        /// <summary>
        /// Updates the calibration.
        /// </summary>
        /// <param name="documentId">The document id.</param>
        /// <param name="calibrationRatio">The calibration ratio.</param>
        /// <param name="calibrationUnitType">Type of the unit.</param>
        Task UpdateCalibration(Guid documentId, decimal? calibrationRatio, LannoDor.Client.Entities.Annotations.UnitType calibrationUnitType);

        /// <summary>
        /// Finds the current revision.
        /// </summary>
        /// <param name="documentId">The document id.</param>
        /// <returns></returns>
        Task<Document> FindCurrentRevision(Guid documentId);

        /// <summary>
        /// Downloads the document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="targetPath">Path to the target directory on the disk, where the file will be stored</param>
        Task DownloadDocument(Document document, string targetPath);

        /// <summary>
        /// Downloads the document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="target">Target file stream</param>
        public Task DownloadDocument(Document document, System.IO.Stream target);

        /// <summary>
        /// Given the id currently shown and the id requested, returns the document to display.
        /// </summary>
        public Task<Document> SwapToLatestDocument(Guid documentId, Guid requestedDocumentId);
    }
}
