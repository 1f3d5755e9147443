/*
 * Declares read-only favorite lookups: one FavoriteFull, the documents it covers, a project's
 * favorites, the items that reference a given item, and a size in kilobytes.
 */
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IFavoriteQueryService
    {
        Task<FavoriteFull> GetFavorite(Guid favoriteId);
        Task<Document[]> GetAllDocumentsForFavorite(FavoriteFull favorite, bool skipDistinct = false);
        Task<IEnumerable<FavoriteFull>> GetFavoritesForProject(Guid projectId, bool OnlyCurrentUsers = false);
        /// <summary>
        /// account defaults to null, so callers may leave it out.
        /// </summary>
        Task<IEnumerable<FavoriteItem>> GetFavoriteItemsForItem( Guid itemId, Account account = null);
        Task<long> GetFavoriteSizeInKb(FavoriteFull favorite);
    }
}
