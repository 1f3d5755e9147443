using System.Globalization;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    public class FavoriteServiceClient
    {
        private readonly HttpClient _httpClient;

        public FavoriteServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Sends the favorites and favorite items changed on the device (inactive ones are removals).
        /// </summary>
        public Task<ServerResult> SyncUpFavorites(List<Favorite> favorites, List<FavoriteItem> favoriteItems)
        {
            return _httpClient.PostAsJsonAsync("favorites/sync", new UpdateFavoritesRequest { FavoriteDtos = favorites, FavoriteItemDtos = favoriteItems }).ToServerResult();
        }

        /// <summary>
        /// The project's favorites and items changed since modifiedSince (all of them without it),
        /// inactive ones included.
        /// </summary>
        public Task<ServerResult<FavoriteStructure>> SyncDownFavorites(Guid projectId, DateTimeOffset? modifiedSince = null)
        {
            var query = modifiedSince.HasValue
                ? "?modifiedSince=" + Uri.EscapeDataString(modifiedSince.Value.ToString("o", CultureInfo.InvariantCulture))
                : string.Empty;
            return _httpClient.GetAsync($"project/{projectId}/favorites{query}").ToServerResult<FavoriteStructure>();
        }
    }
}
