/*
 * Reads and maintains folder records in the signed-in user's database, and also reads documents
 * and download records. Each public method opens the user database through the account service,
 * gets the repositories it needs and queries them. Folder trees are walked downward level by level
 * to collect descendants, and upward through parent links to build paths and ancestor id lists.
 * FolderFull views are built from a folder plus its documents and subfolders, for either online or
 * offline use. GetFolderPath also writes the paths it computes back to the folder rows.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using SQLite;
using LannoDor.Core.Helpers;

namespace LannoDor.Core.Services;

public class FolderService : IFolderService
{
	private readonly IAccountService _accountService;
	private readonly IDatabaseService _db;
	private readonly ILogger _logger;

	public FolderService(IAccountService accountService, IDatabaseService databaseService, ILoggerFactory loggerFactory)
	{
		_accountService = accountService;
		_db = databaseService;
		_logger = loggerFactory.GetLogger<FolderService>();
	}

	public async Task<Folder?> GetSimpleFolder(Guid id, Account? account = null)
	{
		// An explicitly passed account takes precedence over the signed-in one.
		var userId = account ?? _accountService.Account;
		var userDb = await _db.GetUserDatabase(userId);
		var folderRepo = await userDb.GetRepository<Folder>();

		return await folderRepo.Find(id);
	}
    
	public async Task<bool> HasFolder(Guid projectId, Guid? folderId)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);
		var folderRepo = await userDb.GetRepository<Folder>();

		var folder = await folderRepo.Get(f => f.ProjectId == projectId && f.Id == folderId);

		return folder != null;
	}

	public async Task<Folder[]> GetFolders(Guid projectId)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);

		var folderRepo = await userDb.GetRepository<Folder>();
		var folders = (await folderRepo.List(f => f.ProjectId == projectId)).Safe();

		return folders.ToArray();
	}

	public async Task<Folder[]> GetChildrenFolders(Guid projectId, Guid id)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);
		var folderRepo = await userDb.GetRepository<Folder>();

		// Initial query to get direct child folders
		var childFolders = await folderRepo.List(f => 
			f.ProjectId == projectId && f.ParentFolderId == id);
		
		var allChildFolders = new List<Folder>();
        
		while (childFolders.Any())
		{
			allChildFolders.AddRange(childFolders);
			
			// Get IDs of folders in current level
			var folderIds = childFolders.Select(x => x.Id).ToArray();
			
			// Query next level folders where parent_folder_id is in the current level's IDs
			childFolders = await folderRepo.List(
				folderIds, 
				ids => f => f.ProjectId == projectId && f.ParentFolderId != null && ids.Contains(f.ParentFolderId.Value)
			);
		}

		return allChildFolders.ToArray();
	}

	public async Task<FolderFull?> GetFolder(Guid id, bool currentRevisionOnly, CancellationToken token = default)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);
		var documentRepo = await userDb.GetRepository<Document>();
		var folderRepo = await userDb.GetRepository<Folder>();

		token.ThrowIfCancellationRequested();
		var currentFolder = await folderRepo.Find(id);

		token.ThrowIfCancellationRequested();
		if (currentFolder == null)
			return null;

		var result = new FolderFull(currentFolder);

		// The query is only built here, so the revision filter below can still be added before it
		// runs.
		AsyncTableQuery<Document> documentsQuery = documentRepo.AsQueryable().Where(d => d.ParentFolderId == id);

		token.ThrowIfCancellationRequested();
		if (currentRevisionOnly) documentsQuery = documentsQuery.Where(x => x.IsCurrentRevision);

		var documents = await documentsQuery.ToListAsync();
		token.ThrowIfCancellationRequested();

		// Check for missing previous revisions (Side-by-Side fix)
		if (currentRevisionOnly)
		{
			// The helper gets the repository, the project id and the folder id, and its returned
			// list replaces the fetched documents.
			documents = await DocumentHelper.FixSideBySideRevisionsIfNeeded(
				documentRepo, 
				documents, 
				_logger, 
				currentFolder.ProjectId, 
				currentFolder.Id);
		}

		result.Documents = documents;
		// Direct subfolders only, with no revision or active filter.
		result.Folders = await folderRepo.List(d => d.ParentFolderId == id);

		token.ThrowIfCancellationRequested();

		return result;
	}

	public async Task<FolderFull> GetFolderForOffline(Guid id)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account);
		
		var documentRepo = await userDb.GetRepository<Document>();
		var folderRepo = await userDb.GetRepository<Folder>();
		var downloadRepo = await userDb.GetRepository<DownloadedItem>();

		var currentFolder = await folderRepo.Find(id);
		var projectId = currentFolder.ProjectId;
		
		// Completed downloads for the project, excluding complete packages, decide which documents
		// and folders count as offline.
		var downloadItemsForProject = await downloadRepo.List(item => item.Status == DownloadStatus.Completed 
		                                          && item.ProjectId == projectId 
		                                          && item.Type != ItemType.CompletePackage);

		var result = new FolderFull(currentFolder);

		var documentsQuery = await documentRepo.List(d => 
			d.ProjectId == projectId &&
			d.ParentFolderId == id && 
			d.IsCurrentRevision && 
			d.IsActive);

		// Filtering happens in memory: a document is kept only if some download record has the
		// same Id.
		result.Documents = documentsQuery
			.Where(doc => downloadItemsForProject.Any(item => item.Id == doc.Id))
			.ToList();

		var folders = await folderRepo.List(f => 
			f.ProjectId == projectId &&
			f.IsActive);

		// All active folders of the project are passed in, together with the folder id and the
		// downloads, so the extension can pick out the ones to show.
		result.Folders = folders.FilterFoldersWithOffline(id, downloadItemsForProject);

		return result;
	}

	public async Task<string> GetFolderPath(Guid? folderId)
	{
		var userDb = await _db.GetUserDatabase(_accountService.Account).ConfigureAwait(false);
		var folderRepo = await userDb.GetRepository<Folder>();
		var folder = await folderRepo.Find(folderId);

		var stringSeparator = $"{Path.AltDirectorySeparatorChar}";

		// FullPath acts as a stored cache, so the path is rebuilt only when it is empty.
		if (folder is not null && string.IsNullOrEmpty(folder.FullPath))
		{
			var foldersStack = new Stack<Folder>();

			var currentFolder = folder;
			// Climbs until an ancestor already has a path or the chain ends, stacking every folder
			// that lacks one.
			while (currentFolder is not null && string.IsNullOrEmpty(currentFolder.FullPath))
			{
				foldersStack.Push(currentFolder);
				currentFolder = await folderRepo.Find(currentFolder.ParentFolderId);
			}

			// Example: ancestor R has "/Docs/", and A and its child B are empty. B and A are
			// pushed, then A is popped to get "/Docs/A/" and B to get "/Docs/A/B/". With no cached
			// ancestor, the path starts from "/".
			string previousPath = currentFolder?.FullPath ?? stringSeparator;
			while (foldersStack.Count > 0)
			{
				currentFolder = foldersStack.Pop();

				currentFolder.FullPath = previousPath + currentFolder.Name + stringSeparator;

				previousPath = currentFolder.FullPath;

				// Persisting each path lets later calls for this folder or its descendants stop
				// climbing early.
				await folderRepo.Update(currentFolder);
			}
		}
		// folder is the last object popped, so its FullPath now holds the rebuilt value. An
		// unknown folder yields the separator alone.
		return folder?.FullPath ?? stringSeparator;
	}
	
	public async Task<Guid[]> GetParentFolderStructure(Document document)
	{
		if (document.ParentFolderId is null)
		{
			return [];
		}
		var userDb = await _db.GetUserDatabase(_accountService.Account).ConfigureAwait(false);
		var repo = await userDb.GetRepository<Folder>();
		var parentFolder = await repo.Get(document.ParentFolderId.Value);
		// Ids run from the top-level folder down to the document's own folder.
		return await GetParentFolderStructure(repo, parentFolder);
	}

	public async Task<Guid[]> GetParentFolderStructure(Guid? folderId)
	{
		if (folderId is null)
		{
			return [];
		}
		
		var userDb = await _db.GetUserDatabase(_accountService.Account).ConfigureAwait(false);
		var repo = await userDb.GetRepository<Folder>();
		var folder = await repo.Find(folderId);
		return await GetParentFolderStructure(repo, folder);
	}

	/// <summary>
	/// Example: C inside B inside A gives [A, B, C], because each ancestor is inserted at the
	/// front. A null folder gives an empty array.
	/// </summary>
	private async Task<Guid[]> GetParentFolderStructure(IRepository<Folder> repo, Folder? folder) {
		List<Guid> structure = [];

		for (Folder? parentFolder = folder; parentFolder is not null; parentFolder = parentFolder.ParentFolderId is null ? null : await repo.Get(parentFolder.ParentFolderId.Value))
    	{
	        structure.Insert(0, parentFolder.Id);
        }

		return structure.ToArray();
	}
}
