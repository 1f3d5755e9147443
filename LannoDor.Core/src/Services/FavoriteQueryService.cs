/*
 * Loads favorites for a project from the current account's user database and assembles each one
 * into a FavoriteFull carrying the owner's full name and its active items resolved to Folder and
 * Document rows. Every lookup first opens the user database through the account service and then
 * fetches typed repositories from it. Only FavoriteItem rows with IsActive set are read, and they
 * are split by item type into folder ids and document ids. GetAllDocumentsForFavorite expands the
 * favorited folders into their documents through the document service, and GetFavoriteSizeInKb
 * sums sizes over that expansion.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Services;

public class FavoriteQueryService : IFavoriteQueryService
{
    private readonly AccountService _accountService;
    private readonly IDatabaseService _db;
    private readonly DocumentService _documentService;

    public FavoriteQueryService(AccountService accountService, IDatabaseService databaseService, DocumentService documentService)
    {
        _accountService = accountService;
        _db = databaseService;
        _documentService = documentService;
    }

    public async Task<FavoriteFull?> GetFavorite(Guid favoriteId)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);

        IRepository<Favorite> favoriteRepo = await userDb.GetRepository<Favorite>();

        // An unknown id ends the lookup with null before the other repositories are opened.
        Favorite? favorite = await favoriteRepo.Find(favoriteId);
        if (favorite == null)
        {
            return null;
        }

        IRepository<Client.Entities.FavoriteItem> favoriteItemRepo = await userDb.GetRepository<Client.Entities.FavoriteItem>();
        IRepository<Folder> folderRepo = await userDb.GetRepository<Folder>();
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();
        IRepository<User> userRepo = await userDb.GetRepository<User>();

        // When no user matches OwnerId, owner is null and the FavoriteFull gets a null owner name.
        User? owner = await userRepo.Get(u => u.UserId == favorite.OwnerId);
        var full = new FavoriteFull(favorite, owner?.FullName);

        var items = await favoriteItemRepo.List(x => x.FavoriteId == favoriteId && x.IsActive, x => x.IsActive);

        // Both id sequences are lazy selections over the already loaded items and are read only
        // when the Contains filters below run. With no active items, both Folders and Documents
        // end up as empty lists.
        var folderIds = items
            .Where(x => x.Type == Client.Entities.FavoriteItem.ItemType.Folder)
            .Select(x => x.ItemId);

        var documentIds = items
            .Where(x => x.Type == Client.Entities.FavoriteItem.ItemType.Document)
            .Select(x => x.ItemId);

        full.Folders = await folderRepo.AsQueryable()
            .Where(x => folderIds.Contains(x.Id))
            .ToListAsync();

        full.Documents = await documentRepo.AsQueryable()
            .Where(x => documentIds.Contains(x.Id))
            .ToListAsync();

        return full;
    }

    /// <summary>
    /// Starts from the directly favorited documents and appends the documents of each favorited
    /// folder and its subfolders within favorite.ProjectId. A document can be reached twice, once
    /// directly and once through a folder. Distinct with DocumentComparer drops such repeats, while
    /// skipDistinct keeps them. For example, 2 direct documents plus a folder holding 3, one of
    /// them also direct, give 5 with skipDistinct and 4 without it.
    /// </summary>
    public async Task<Document[]> GetAllDocumentsForFavorite(FavoriteFull favorite, bool skipDistinct = false)
    {
        // Copies the list so that AddRange below leaves favorite.Documents unchanged.
        List<Document> favoritedDocuments = [.. favorite.Documents];

        foreach (Folder favoritedFolder in favorite.Folders)
        {
            favoritedDocuments.AddRange(await _documentService.GetFolderAndSubFolderDocuments(favorite.ProjectId, favoritedFolder.Id));
        }

        return skipDistinct ? favoritedDocuments.ToArray() : favoritedDocuments.Distinct(new DocumentComparer()).ToArray();
    }

    /// <summary>
    /// The result is ordered by name. Each favorite then costs its own owner lookup, item list and
    /// two queries, which run one after another.
    /// </summary>
    public async Task<IEnumerable<FavoriteFull>> GetFavoritesForProject(Guid projectId, bool OnlyCurrentUsers = false)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);

        IRepository<Favorite> favoriteRepo = await userDb.GetRepository<Favorite>();
        IRepository<Client.Entities.FavoriteItem> favoriteItemRepo = await userDb.GetRepository<Client.Entities.FavoriteItem>();
        IRepository<Folder> folderRepo = await userDb.GetRepository<Folder>();
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();
        IRepository<User> userRepo = await userDb.GetRepository<User>();

        var favoritesQuerry = favoriteRepo.AsQueryable()
                               .Where(f => f.IsActive && f.ProjectId == projectId);

        // Restricts the result to favorites owned by the current account.
        if (OnlyCurrentUsers)
            favoritesQuerry = favoritesQuerry.Where(f => f.OwnerId == _accountService.Account.Id);

        var favorites = await favoritesQuerry
                                .OrderBy(f => f.Name)
                                .ToListAsync();

        var result = new List<FavoriteFull>();

        foreach (var favorite in favorites)
        {
            User? owner = await userRepo.Get(u => u.UserId == favorite.OwnerId);
            var full = new FavoriteFull(favorite, owner?.FullName);

            var items = await favoriteItemRepo.List(x => x.FavoriteId == favorite.Id && x.IsActive);

            var folderIds = items
                .Where(x => x.Type == Client.Entities.FavoriteItem.ItemType.Folder)
                .Select(x => x.ItemId);

            var documentIds = items
                .Where(x => x.Type == Client.Entities.FavoriteItem.ItemType.Document)
                .Select(x => x.ItemId);

            full.Folders = await folderRepo.AsQueryable()
                .Where(x => folderIds.Contains(x.Id))
                .ToListAsync();

            full.Documents = await documentRepo.AsQueryable()
                .Where(x => documentIds.Contains(x.Id))
                .ToListAsync();

            result.Add(full);
        }

        return result;
    }

    /// <summary>
    /// A passed account selects that account's user database in place of the current one.
    /// </summary>
    public async Task<IEnumerable<Client.Entities.FavoriteItem>> GetFavoriteItemsForItem(Guid itemId,
        Account? account = null)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(account ?? _accountService.Account);
        IRepository<Client.Entities.FavoriteItem> favoriteItemRepo = await userDb.GetRepository<Client.Entities.FavoriteItem>();
        return await favoriteItemRepo.List(x => x.ItemId == itemId && x.IsActive);
    }

    /// <summary>
    /// Uses the deduplicated document set, so a document that is both favorited directly and
    /// contained in a favorited folder is counted once.
    /// </summary>
    public async Task<long> GetFavoriteSizeInKb(FavoriteFull favorite)
    {
        Document[] documents = await GetAllDocumentsForFavorite(favorite);
        return documents.Sum(x => x.GetSizeInKb());
    }

}
