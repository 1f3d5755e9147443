/*
 * Reads and updates documents, folders, favorites and revisions in the per-account local database,
 * and hands work on to other services. Most methods first open the user database for the given or
 * current account and then get repositories from it. The search methods build a candidate set of
 * documents from one of three scopes (a favorite, a folder subtree, or the whole project) and pass
 * it to the filter service. Full-text matching goes to the sheet text service, file downloads go
 * to blob storage, and server reads and writes go through the document service client. Revisions
 * are linked by RevisionOf, which points at the first revision, and the current one is picked by
 * its IsCurrentRevision flag.
 */
using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Search;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Services
{
	/// <summary>
	/// Most dependencies arrive through the primary constructor, but blob storage and the sheet
	/// text service are resolved lazily from the MvvmCross container the first time they are used.
	/// </summary>
	public class DocumentService(IAccountService accountService, IDatabaseService databaseService, IDocumentServiceClient documentServiceClient,
			IFolderService folderService, DocumentFilterService filterService, IMvxMessenger messenger) : IDocumentService
	{
		/// <summary>
		/// Resolved only on the first DownloadDocument call. Lazy's default thread-safe mode means
		/// the container is asked once.
		/// </summary>
		private readonly Lazy<AzureBlobStorage> _storageService = new(() => Mvx.IoCProvider.Resolve<AzureBlobStorage>());
		private readonly Lazy<ISheetTextService> _textService = new(() => Mvx.IoCProvider.Resolve<ISheetTextService>());

		/// <summary>
		/// Used only by SearchDocumentContent, so building this service never resolves the text
		/// service.
		/// </summary>
		private ISheetTextService TextService => _textService.Value;

		/// <summary>
		/// A null account falls back to the signed-in account. Lookup is by primary key through the
		/// repository's Find.
		/// </summary>
		public async Task<Document> GetDocument(Guid id, Account account = null)
		{
			var userDb = await databaseService.GetUserDatabase(account ?? accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			return await documentRepo.Find(id);
		}

		/// <summary>
		/// When includeDownloadStatus is false, downloadedDocuments stays empty, so every returned
		/// document is marked NotDownloaded.
		/// </summary>
		public async Task<List<Document>> GetDocuments(IEnumerable<Guid> documentIds, Account? account = null, bool includeDownloadStatus = false)
		{
			var userDb = await databaseService.GetUserDatabase(account ?? accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var downloadedDocuments = new List<DownloadedItem>();

			if (includeDownloadStatus)
			{
				documentIds = documentIds.Safe();
				var downloadedItemsRepo = await userDb.GetRepository<DownloadedItem>();
				downloadedDocuments = await downloadedItemsRepo.List(d => documentIds.Contains(d.Id) && d.Type == ItemType.Document);
			}

			// The repository receives the id collection and a factory that builds the predicate
			// from it, instead of a lambda capturing the ids directly.
			var documents = await documentRepo.List(documentIds, ids => d => ids.Contains(d.Id));

			foreach (var doc in documents)
			{
				// This is a linear scan per document. With n documents and m downloaded entries it
				// costs about n×m comparisons.
				doc.DownloadStatus = downloadedDocuments.Safe()?.FirstOrDefault(dd => dd.Id == doc.Id)?.Status ?? DownloadStatus.NotDownloaded;
			}

			return documents;
		}

		/// <summary>
		/// The result is keyed by the input ids, and each value is that id's current revision or
		/// null. Download status is looked up by the revision's id, not the input id. For example,
		/// if input A has current revision B, the result is {A: B}, and B's status comes from a
		/// DownloadedItem whose Id is B.
		/// </summary>
		public async Task<Dictionary<Guid, Document>> GetCurrentRevisionForDocuments(IEnumerable<Guid> documentIds, Account? account = null, bool includeDownloadStatus = false)
		{
			var userDb = await databaseService.GetUserDatabase(account ?? accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var revisions = await documentIds.ToDictionaryAsync(FindCurrentRevision);
			var downloadedDocuments = new List<DownloadedItem>();

			if (includeDownloadStatus)
			{
				// Input ids with no current revision contribute a null here, which never matches a
				// stored item.
				var revisionIds = revisions.Values.Select(r => r?.Id).ToList();
				var downloadedItemsRepo = await userDb.GetRepository<DownloadedItem>();
				downloadedDocuments = await downloadedItemsRepo.List(d => revisionIds.Contains(d.Id) && d.Type == ItemType.Document);
			}

			foreach (var doc in revisions.Values.Where(doc => doc != null))
			{
				doc.DownloadStatus = downloadedDocuments.Safe()?.FirstOrDefault(dd => dd.Id == doc.Id)?.Status ?? DownloadStatus.NotDownloaded;
			}

			return revisions;
		}

		public async Task<DocumentWithRowId> GetDocumentWithRowId(Guid id, Account? account = null)
		{
			var userDb = await databaseService.GetUserDatabase(account ?? accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			return await documentRepo.GetWithRowId<DocumentWithRowId>(id);
		}

		/// <summary>
		/// A null folderId selects the documents stored at project root, whose ParentFolderId is
		/// null.
		/// </summary>
		public async Task<IEnumerable<Document>> GetFolderDocuments(Guid projectId, Guid? folderId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			return await documentRepo.List(x => x.ProjectId == projectId && x.ParentFolderId == folderId);
		}

		/// <summary>
		/// The folder set is folderId plus whatever folderService returns as its children.
		/// Documents with no parent folder are excluded by the predicate.
		/// </summary>
		public async Task<IEnumerable<Document>> GetFolderAndSubFolderDocuments(Guid projectId, Guid folderId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var childFolders = await folderService.GetChildrenFolders(projectId, folderId);
			var folderIds = new[] { folderId }.Concat(childFolders.Select(f => f.Id)).ToArray();
			
			return await documentRepo.List(folderIds, ids => d => d.ParentFolderId != null && ids.Contains(d.ParentFolderId.Value));
		}

		public async Task<IEnumerable<Document>> GetFolderAndSubFolderFilteredDocuments(Guid projectId, Guid folderId, 
			string? searchQuery, IEnumerable<SelectableVersionItemViewModel>? versions, IEnumerable<SelectableTagItemViewModel>? tags, IEnumerable<SelectableAnnotationItemViewModel>? annotations)
		{
			var documents = await GetFolderAndSubFolderDocuments(projectId, folderId);
			return await filterService.FilterDocuments(projectId, documents, searchQuery, versions, tags, annotations);
		}

		/// <summary>
		/// Returns the distinct parent folder ids of the given documents. A null entry stands for
		/// documents at project root. Ids that belong to other projects are dropped by the
		/// predicate.
		/// </summary>
		public async Task<IEnumerable<Guid?>> GetParentFolderIds(Guid projectId, IEnumerable<Guid> documentIds)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			return (await documentRepo.List(documentIds, (ids) => d => d.ProjectId == projectId && ids.Contains(d.Id))).Select(d => d.ParentFolderId).Distinct().ToArray();
		}

		public async Task<string> GetDocumentPath(Guid id)
		{
			var document = await GetDocument(id);
			// The path is built from the parent folder id, so for a document at root the folder
			// service receives null.
			return await folderService.GetFolderPath(document.ParentFolderId);
		}
		
		public async Task<List<Tag>> GetDocumentTags(Guid id)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var tagRepo = await userDb.GetRepository<Tag>();

			var document = await documentRepo.Find(id);
			// Tags are matched by the id of the stored document, not by the id that was passed in.
			var tags = await tagRepo.AsQueryable().Where(t => t.DocumentId == document.Id).ToListAsync();
			return tags;
		}
		
		/// <summary>
		/// The scope is chosen in order. A favorite is used only when no folder is given. A folder
		/// takes precedence over a favorite and includes its whole subtree. Otherwise the whole
		/// project is searched. The chosen set then goes through the filter service with
		/// downloadedOnly and the token.
		/// </summary>
		public async Task<IEnumerable<DocumentWithRowId>> SearchDocuments(Guid projectId, Guid? folderId, Guid? favoriteId, string? searchQuery, 
			IEnumerable<SelectableVersionItemViewModel>? versions, IEnumerable<SelectableTagItemViewModel>? tags, IEnumerable<SelectableAnnotationItemViewModel>? annotations,
			bool downloadedOnly, CancellationToken token)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			
			token.ThrowIfCancellationRequested();
			
			IEnumerable<DocumentWithRowId> documentsToSearch;
			if (favoriteId.HasValue && !folderId.HasValue)
			{
				documentsToSearch = await GetFavoritesDocuments(userDb, documentRepo, favoriteId.Value, projectId, token);
			}
			else if (folderId.HasValue)
			{
				var folderRepo = await userDb.GetRepository<Folder>();
				var foldersOfProject = await folderRepo.List(x => x.ProjectId == projectId);
				token.ThrowIfCancellationRequested();
				// The subtree includes the folder itself. The ids are projected to Guid? so they
				// compare directly with the nullable ParentFolderId. If folderId is not in the
				// project, the walk starts from the top-level folders.
				var subfolderIds = GetAllSubfoldersOfFolder(foldersOfProject, folderId.GetValueOrDefault(), true, token).Select(f => f?.Id);
				token.ThrowIfCancellationRequested();
				documentsToSearch = await documentRepo.ListWithRowIds<DocumentWithRowId, Guid?>(subfolderIds, f => x => x.ProjectId == projectId && f.Contains(x.ParentFolderId), token);
			}
			else
			{
				documentsToSearch = await documentRepo.ListWithRowIds<DocumentWithRowId>(d => d.ProjectId == projectId);
			}
			
			token.ThrowIfCancellationRequested();
			return await filterService.FilterDocuments(projectId, documentsToSearch, searchQuery, versions, tags, annotations, downloadedOnly, token);
		}

		/// <summary>
		/// Only documents directly inside folderId, or at project root when folderId is null, are
		/// taken here, unless a favorite without a folder applies. Note that the token comes before
		/// downloadedOnly in this signature.
		/// </summary>
		public async Task<IEnumerable<Document>> FindMatchingDocumentsAtRootOfFolder(Guid projectId, Guid? folderId, Guid? favoriteId, string? searchQuery, 
			IEnumerable<SelectableVersionItemViewModel>? versions, IEnumerable<SelectableTagItemViewModel>? tags, IEnumerable<SelectableAnnotationItemViewModel>? annotations,
			CancellationToken token, bool downloadedOnly)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			
			token.ThrowIfCancellationRequested();
			IEnumerable<DocumentWithRowId> documents;
			if (favoriteId.HasValue && !folderId.HasValue)
			{
				documents = await GetFavoritesDocuments(userDb, documentRepo, favoriteId.Value, projectId, token);
			}
			else
			{
				documents = await documentRepo.ListWithRowIds<DocumentWithRowId>(x => x.ProjectId == projectId && x.ParentFolderId == folderId);
			}

			token.ThrowIfCancellationRequested();
			return await filterService.FilterDocuments(projectId, documents, searchQuery, versions, tags, annotations, downloadedOnly, token);
		}

		/// <summary>
		/// Resolves the project and the optional document to row ids, which the FTS5 match works
		/// with. The matches are grouped by document row id. Folder narrowing applies only when the
		/// search is not limited to one document.
		/// </summary>
		public async Task<IEnumerable<IGrouping<long, SheetTextWithKeyword>>?> SearchDocumentContent(Guid projectId, SearchPatterns searchPatterns,
			Guid? documentId = null, SortedSet<Guid?>? folderIds = null, int? pageIndex = null, CancellationToken token = default)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var projectRepo = await userDb.GetRepository<Project>();
			var documentRepo = await userDb.GetRepository<Document>();
			var project = await projectRepo.GetWithRowId<ProjectWithRowId>(projectId);
			// A documentId that is not stored gives a null row id, so the match is not narrowed to
			// any document.
			var documentRowId = documentId.HasValue ? (await documentRepo.GetWithRowId<DocumentWithRowId>(documentId))?.RowId : null;
			
			var allKeywordResults = await TextService.FTS5Match(project, searchPatterns, token, documentRowId, pageIndex);
			token.ThrowIfCancellationRequested();
			
			// With no matches at all, the method returns null rather than an empty grouping.
			if (allKeywordResults.None())
				return null;
			
			if (documentRowId == null && folderIds != null)
			{
				var folderRepo = await userDb.GetRepository<Folder>();
				var folders = await folderRepo.ListWithRowIds<FolderWithRowId, Guid?>(folderIds, ids => f => ids.Contains(f.Id), token);
				var folderRowIds = folders.Select(f => f?.RowId).ToList();
				
				// Root-level sheets carry a null FolderRowId. A null in folderIds keeps them by
				// adding null to the allowed row ids.
				if (folderIds.Contains(null))
				{
					folderRowIds.Add(null);
				}
					
				token.ThrowIfCancellationRequested();
				// Grouping by folder row id and flattening the groups again acts as a filter that
				// keeps only matches in the allowed folders.
				allKeywordResults = allKeywordResults.GroupBy(r => r.FolderRowId)
					.Where(g => folderRowIds.Contains(g.Key))
					.SelectMany(g => g).ToList();
			}

			return allKeywordResults.GroupBy(s => s.DocumentRowId).ToList();
		}

		public async Task<IEnumerable<Folder>> SearchFolders(Guid projectId, Guid? folderId, Guid? favoriteId, string? searchQuery, CancellationToken token)
		{
			var matchedFolders = await FindMatchingSubfoldersOfFolder(projectId, folderId, favoriteId, searchQuery, token);
			token.ThrowIfCancellationRequested();
			return matchedFolders;
		}
		
		/// <summary>
		/// In favorite mode, each favorite folder and its whole subtree are candidates. Otherwise
		/// only the descendants of folderId are, without folderId itself. The candidates are then
		/// narrowed by searchQuery.
		/// </summary>
		private async Task<IEnumerable<Folder>> FindMatchingSubfoldersOfFolder(Guid projectId, Guid? folderId, Guid? favoriteId, string? searchQuery, CancellationToken token)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var folderRepo = await userDb.GetRepository<Folder>();
			
			token.ThrowIfCancellationRequested();
			var foldersOfProject = await folderRepo.List(x => x.ProjectId == projectId);
			token.ThrowIfCancellationRequested();
			IEnumerable<Folder> foldersToMatch;
			if (favoriteId.HasValue && !folderId.HasValue)
			{
				var favoriteFolders = await GetFavoriteFolders(userDb, projectId, favoriteId.Value, foldersOfProject);
				foldersToMatch = favoriteFolders.SelectMany(f => GetAllSubfoldersOfFolder(foldersOfProject, f, true));
			}
			else
			{
				foldersToMatch = GetAllSubfoldersOfFolder(foldersOfProject, folderId.GetValueOrDefault());
			}

			return foldersToMatch.FilterBySearchPatterns(searchQuery);
		}

		/// <summary>
		/// Collects the documents favorited under favoriteId together with all of their revisions,
		/// limited to the project. Each favorite opens the database again through
		/// GetRevisionsForDocument.
		/// </summary>
		private async Task<IEnumerable<DocumentWithRowId>> GetFavoritesDocuments(IDatabaseConnection userDb, IRepository<Document> documentRepo, Guid favoriteId, Guid projectId, CancellationToken token)
		{
			var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
			var favoriteDocumentItems = await favoriteItemRepo.List(x => x.FavoriteId == favoriteId && x.Type == FavoriteItem.ItemType.Document);
			token.ThrowIfCancellationRequested();
			// The favorited ids are kept even when they are not stored locally, so revisions of
			// such ids can still be found.
			var documentIdsToFind = favoriteDocumentItems.Select(x => x.ItemId).ToList();

			foreach (var document in favoriteDocumentItems)
			{
				var revisionsOfDocument = await GetRevisionsForDocument(document.ItemId);
				documentIdsToFind.AddRange(revisionsOfDocument.Select(x => x.Id));
				token.ThrowIfCancellationRequested();
			}
			
			return await documentRepo.ListWithRowIds<DocumentWithRowId>(x => x.ProjectId == projectId && documentIdsToFind.Contains(x.Id));
		}

		/// <summary>
		/// Changes only the local row. Unlike UpdateCalibration, nothing is sent to the server.
		/// </summary>
		public async Task UpdateMeasureUnitType(Guid id, DisplayUnitType unitType)
		{
			var userDatabase = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDatabase.GetRepository<Document>();
			var document = await documentRepo.Get(id);
			document.MeasureUnitType = unitType;
			await documentRepo.Update(document);
		}
		
		/// <summary>
		/// Returns one Folder per direct subfolder (or per favorite folder), with DocumentCount set
		/// to the number of filtered documents anywhere in its subtree. Folders with no match are
		/// omitted. Example: for subfolder A with subtree {A, A1, A2} holding 5 documents of which
		/// 3 pass the filter, the result contains A with DocumentCount 3.
		/// </summary>
		public async Task<IEnumerable<Folder>> FindMatchingDocumentsInSubfoldersOfFolder(Guid projectId, Guid? folderId, Guid? favoriteId, string? searchQuery, 
			IEnumerable<SelectableVersionItemViewModel>? versions, IEnumerable<SelectableTagItemViewModel>? tags, IEnumerable<SelectableAnnotationItemViewModel>? annotations,
			CancellationToken token, bool downloadedOnly)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var folderRepo = await userDb.GetRepository<Folder>();
			var folders = new List<Folder>();
			
			token.ThrowIfCancellationRequested();
			var foldersOfProject = await folderRepo.List(x => x.ProjectId == projectId);
			var documentsOfProject = await documentRepo.ListWithRowIds<DocumentWithRowId>(x => x.ProjectId == projectId);
			token.ThrowIfCancellationRequested();

			IEnumerable<Folder> directSubfolders;
			if (favoriteId.HasValue && !folderId.HasValue)
			{
				directSubfolders = await GetFavoriteFolders(userDb, projectId, favoriteId.Value, foldersOfProject);
			}
			else
			{
				// This is a deferred Where, so it is evaluated again at each enumeration below.
				directSubfolders = foldersOfProject.Where(x => x.ParentFolderId == folderId);
			}
			
			// Maps each direct subfolder id to the ids of its subtree, including itself, so all
			// subtrees can be queried together and then split per folder.
			var allSubfolders = directSubfolders.ToDictionary(f => f.Id, f => GetAllSubfoldersOfFolder(foldersOfProject, f, true).Select(sf => (Guid?)sf.Id).ToList());
			// A single query covers the documents of every subtree, so the filter service runs
			// only once.
			var documentsInSubfolders = await documentRepo.List(allSubfolders.SelectMany(kvp => kvp.Value), ids => x => x.ProjectId == projectId && ids.Contains(x.ParentFolderId));
			var filteredDocumentsInSubfolders = (await filterService.FilterDocuments(projectId, documentsInSubfolders, searchQuery, versions, tags, annotations, downloadedOnly, token)).ToList();

			token.ThrowIfCancellationRequested();
			foreach (var directSubfolder in directSubfolders)
			{
				var subFolderIds = allSubfolders[directSubfolder.Id];
				
				var filteredDocumentsInFolder = filteredDocumentsInSubfolders.Where(d => subFolderIds.Contains(d.ParentFolderId));
				token.ThrowIfCancellationRequested();
				
				var matchingDocumentsCountForThisFolder = filteredDocumentsInFolder.Count();

				if (matchingDocumentsCountForThisFolder > 0)
				{
					// A new Folder is built instead of changing the one loaded from the
					// repository, so DocumentCount and IsActive stay out of the loaded entity.
					folders.Add(new Folder()
					{
						Id = directSubfolder.Id,
						Name = directSubfolder.Name,
						ProjectId = directSubfolder.ProjectId,
						ParentFolderId = directSubfolder.ParentFolderId,
						LastModified = directSubfolder.LastModified,
						DocumentCount = matchingDocumentsCountForThisFolder,
						IsActive = true
					});
				}
			}

			token.ThrowIfCancellationRequested();
			return folders;
		}
		
		/// <summary>
		/// Returns only favorite folders that are present in the supplied project folder list. The
		/// result is deferred over favoriteFolderItemIds.
		/// </summary>
		private static async Task<IEnumerable<Folder>> GetFavoriteFolders(IDatabaseConnection userDb, Guid projectId, Guid favoriteId, IEnumerable<Folder> foldersOfProject)
		{
			var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
			var favoriteFolders = await favoriteItemRepo.List(x => x.FavoriteId == favoriteId && x.ProjectId == projectId && x.Type == FavoriteItem.ItemType.Folder);
			var favoriteFolderItemIds = favoriteFolders.Select(f => f.ItemId);
			return foldersOfProject.Where(x => favoriteFolderItemIds.Contains(x.Id));
		}
		
		/// <summary>
		/// Loads every folder of the project and then walks the tree in memory using the list-based
		/// overload.
		/// </summary>
		public async Task<IEnumerable<Folder>> GetAllSubfoldersOfFolder(Guid projectId, Guid folderId, bool addInitialFolder = false, CancellationToken token = default)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var folderRepo = await userDb.GetRepository<Folder>();
			var foldersOfProject = await folderRepo.List(x => x.ProjectId == projectId);
			return GetAllSubfoldersOfFolder(foldersOfProject, folderId, addInitialFolder, token);
		}

		/// <summary>
		/// When folderId is not in the list, root becomes null and the walk starts from the
		/// top-level folders.
		/// </summary>
		public IEnumerable<Folder> GetAllSubfoldersOfFolder(List<Folder> projectFolders, Guid folderId, bool addInitialFolder = false, CancellationToken token = default)
		{
			var root = projectFolders.FirstOrDefault(f => f.Id == folderId);
			return GetAllSubfoldersOfFolder(projectFolders, root, addInitialFolder, token);
		}
		
		/// <summary>
		/// Walks the tree breadth first, one level at a time. For example, with root R whose
		/// children are A and B, and A's child C: the first level is [A, B], the next is [C], and
		/// then the next is empty, so the result is [R (if addInitialFolder), A, B, C].
		/// </summary>
		public IEnumerable<Folder> GetAllSubfoldersOfFolder(List<Folder> projectFolders, Folder? root, bool addInitialFolder = false, CancellationToken token = default)
		{
			var folders = new List<Folder>();

			if (addInitialFolder && root != null)
			{
				folders.Add(root);
			}

			var nextFolders = projectFolders.Where(x => x.ParentFolderId == root?.Id).ToArray();
			while (nextFolders.Any())
			{
				folders.AddRange(nextFolders);
				// The next level is every project folder whose ParentFolderId equals an id in the
				// current level.
				nextFolders = projectFolders.Join(nextFolders, f => f.ParentFolderId, sf => sf.Id, (f, sf) => f).ToArray();
				token.ThrowIfCancellationRequested();
			}

			return folders;
		}
		
		/// <summary>
		/// A first revision has a null RevisionOf, and later revisions point to it. For example,
		/// with first revision F and revisions R1 and R2: given R1 or F, the result is the active
		/// ones of R1 and R2 plus F. Given an id that is not stored, the result is the active
		/// documents whose RevisionOf is that id. The list is returned newest VersionDate first.
		/// </summary>
		public async Task<IEnumerable<Document>> GetRevisionsForDocument(Guid documentId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var document = await documentRepo.Find(documentId);

			IList<Document> matchingDocuments;
			if (document == null)
			{
				// document isn't in the db. Get any stored revisions of it
				matchingDocuments = await documentRepo.List(x => x.IsActive && x.RevisionOf == documentId);
			}
			else
			{
				if (document.RevisionOf.HasValue)
				{
					//Related revisions, find all matching docs
					matchingDocuments = await documentRepo.List(x => x.IsActive && x.RevisionOf == document.RevisionOf.Value);

					//Add the parent document to the list
					var firstRevision = await documentRepo.Find(document.RevisionOf.Value);
					// The first revision is added whether or not it is active, as long as it is
					// stored.
					if (firstRevision != null)
					{
						matchingDocuments.Add(firstRevision);
					}
				}
				else
				{
					//No parent document
					matchingDocuments = await documentRepo.List(x => x.IsActive && x.RevisionOf == document.Id);

					//Add the document itself to the list because it is the first revision
					matchingDocuments.Add(document);
				}
				
			}
			
			//Sort the final list by newest first
			return matchingDocuments.Safe().OrderByDescending(x => x.VersionDate);
		}

		public async Task<IEnumerable<DownloadedItem>> GetOfflineItems(Guid projectId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var offlineItemsRepo = await userDb.GetRepository<DownloadedItem>();
			// Keeps the project's downloaded revisions and the downloaded items that are their own
			// root.
			return await offlineItemsRepo.List(x => x.ProjectId == projectId && (x.Type == ItemType.Revision || x.RootId == x.Id));
		}
		
		/// <summary>
		/// Records the view with the current time, then trims the project's list to the 20 newest
		/// entries. For example, 23 entries lead to deleting the 3 oldest. Trimming runs after the
		/// insert, so the new entry counts among the 20.
		/// </summary>
		public async Task AddToRecentlyViewed(Guid documentId, Guid projectId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var recentRepo = await userDb.GetRepository<RecentlyViewedDocument>();

			// add/update the recently viewed
			await recentRepo.InsertOrUpdate(new RecentlyViewedDocument()
			{
				DocumentId = documentId,
				ProjectId = projectId,
				DateViewed = DateTimeOffset.Now
			});
			
			// remove old ones
			var olderRecentlyViewed = await recentRepo.AsQueryable().Where(x => x.ProjectId == projectId).OrderByDescending(x => x.DateViewed).Skip(20).ToListAsync();
			foreach (var recent in olderRecentlyViewed)
	        {
	            await recentRepo.Delete(recent);
	        }
		}
		
		public async Task<IList<Guid>> GetAllDownloadedItemsDocumentIds()
		{
			var userDatabase = await databaseService.GetUserDatabase(accountService.Account);
			var downloadRepository = await userDatabase.GetRepository<DownloadedItem>();
			// Ids of downloaded documents across all projects, not just one.
			var items = await downloadRepository.AsQueryable().Where(item => item.Type == ItemType.Document).ToListAsync();
			return items.Select(x => x.Id).ToList();
		}
		
		/// <summary>
		/// Writes the local row first, then sends the same values to the server through
		/// documentServiceClient.
		/// </summary>
		public async Task UpdateCalibration(Guid documentId, decimal? calibrationRatio, UnitType calibrationUnitType)
		{
			var userDatabase = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDatabase.GetRepository<Document>();
			var document = await documentRepo.Find(documentId);
			document.CalibrationRatio = calibrationRatio;
			document.CalibrationUnitType = calibrationUnitType;
			await documentRepo.Update(document);
			await documentServiceClient.UpdateCalibration(documentId, calibrationRatio, calibrationUnitType);
		}
		
		/// <summary>
		/// Because the revisions come newest first, this picks the newest one flagged current. It
		/// returns null when none is flagged or none is found.
		/// </summary>
		public async Task<Document?> FindCurrentRevision(Guid documentId)
		{
			var revisions = await GetRevisionsForDocument(documentId);
			return revisions.FirstOrDefault(rev => rev.IsCurrentRevision);
		}

		public async Task DownloadDocument(Document document, string targetPath)
		{
			// FileMode.Create makes or truncates the file, and await using closes it after the
			// download finishes.
			await using var stream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
			await _storageService.Value.DownloadOriginalDocument(document.ProjectId, document.Id, document.FileExtension, stream);
		}

		public Task DownloadDocument(Document document, Stream target)
		{
			// The caller owns the target stream, and it is not disposed here.
			return _storageService.Value.DownloadOriginalDocument(document.ProjectId, document.Id, document.FileExtension, target);
		}
		
		public async Task<LatestRevisionDTO?> GetDocumentLatestRevisionInfo(Guid documentId)
		{
			// Asks the server directly. An unsuccessful response gives null rather than an
			// exception.
			var lastRevision = await documentServiceClient.GetDocumentLatestRevision(documentId);

			if (lastRevision.IsSuccessful)
			{
				return lastRevision.Payload;
			}
			
			return null;
		}

		/// <summary>
		/// If documentId is already stored locally, it is returned unchanged. Otherwise the
		/// document is fetched from the server and given its version date and name, taken from the
		/// local database or fetched and cached. It is then made the current revision in place of
		/// requestedDocumentId, and its tags are stored. The method returns null when the server
		/// fetch fails.
		/// </summary>
		public async Task<Document?> SwapToLatestDocument(Guid documentId, Guid requestedDocumentId)
		{
			var userDb = await databaseService.GetUserDatabase(accountService.Account);
			var documentRepo = await userDb.GetRepository<Document>();
			var versionRepo = await userDb.GetRepository<LannoDor.Client.Entities.Version>();
			var tagRepo = await userDb.GetRepository<Tag>();

			// first see if the doc is already synced, meaning that it's a revision of a doc that here is now outdated
			var cachedDoc = await documentRepo.Find(documentId);

			if (cachedDoc != null)
			{
				return cachedDoc;
			}

			// the doc is not in the db, try to find it on server
			var documentResult = await documentServiceClient.GetDocument(documentId);

			if (documentResult.IsSuccessful)
			{
				var document = documentResult.Payload;

				// try find version in the db
				var version = await versionRepo.Find(document.VersionSetId);
				
				if (version != null)
				{
					document.VersionDate = version.Date;
					document.VersionName = version.Name;
				}
				else
				{
					// version not found in db, fetch it from the server
					var versionResult = await documentServiceClient.GetVersion(document.ProjectId, document.VersionSetId);

					if (versionResult.IsSuccessful)
					{
						version = versionResult.Payload;

						document.VersionDate = version.Date;
						document.VersionName = version.Name;

						// A version fetched from the server is cached locally, so later swaps find
						// it in the database.
						await versionRepo.InsertOrUpdate(version);
					}
				}

				// doc found, swap it with the current revision in the doc set
				var requestedDoc = await documentRepo.Find(requestedDocumentId);
				// Both flags change before either save, so the revision set has a single current
				// document once both writes succeed.
				requestedDoc.IsCurrentRevision = false;
				document.IsCurrentRevision = true;

				await documentRepo.InsertOrUpdate(requestedDoc);
				await documentRepo.InsertOrUpdate(document);

				// update the tags for the doc
				var tags = document.Tags.Select(tag => new Tag(document.ProjectId, document.ParentFolderId, document.Id, tag)).ToList();

				if (tags.Any())
				{
					await tagRepo.InsertAll(tags);

					// Only published when tags were inserted, so subscribers refresh the tags of
					// this project.
					messenger.Publish(new TagsUpdatedMessage(this, document.ProjectId));
				}

				return document;
			}

			return null;
		}
	}
}
