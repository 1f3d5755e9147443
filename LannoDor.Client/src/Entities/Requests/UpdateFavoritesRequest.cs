/*
 * Mutable class pairing a favorites list with a favorite-items list; both stay null until set.
 */
namespace LannoDor.Client.Entities.Requests;

using System.Collections.Generic;

using Client.Entities;

public class UpdateFavoritesRequest
{
    public List<Favorite> FavoriteDtos { get; set; }

    public List<FavoriteItem> FavoriteItemDtos { get; set; }
}
