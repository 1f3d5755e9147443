/*
 * Declares changes to favorites: creating, renaming and deleting them, adding or removing items by
 * id and FavoriteItem.ItemType, setting permissions for a list of users, and syncing. SyncAll and
 * SyncDown return a bool, but SyncUp returns a plain Task. All three sync calls take an optional
 * project id that defaults to null.
 */
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IFavoriteService
    {
        Task<Favorite> GetFavorite(Guid favoriteId);
        Task<List<Favorite>> GetFavorites(List<Guid> favoriteIds);
        Task AddFavoriteItemToFavorite(Guid favoriteId, Guid projectId, List<Guid> itemIds, FavoriteItem.ItemType type);
        Task<Favorite> CreateFavorite(string name, Guid projectId);
        Task DeleteFavorite(Guid favoriteId);
        Task RenameFavorite(Guid favoriteId, string newName);
        Task RemoveFavoriteItemFromFavorite(Guid favoriteId, List<Guid> itemIds, FavoriteItem.ItemType type);
        /// <summary>
        /// The single-item and list variants both take skipDeletingDownloadedItem, which defaults
        /// to false.
        /// </summary>
        Task RemoveItemFromFavorite(Guid favoriteId, Guid itemId, bool skipDeletingDownloadedItem = false);
        Task RemoveItemsFromFavorite(Guid favoriteId, List<Guid> itemIds, bool skipDeletingDownloadedItem = false);
        Task UpdateFavoritesPermission(List<Guid> favoriteIds, Guid projectId, FavoritePermission permission, List<Guid> users);
        Task<bool> SyncAll(Guid? projectId = default);
        Task SyncUp(Guid? projectId = default);
        Task<bool> SyncDown(Guid? projectId = default);
        /// <summary>
        /// Takes the favorite item and the Document revision to store against it.
        /// </summary>
        Task UpdateDocumentEntryInFavorite(FavoriteItem favoriteItem, Document currentRevision);
    }
}
