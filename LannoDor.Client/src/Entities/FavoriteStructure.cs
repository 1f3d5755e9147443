namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The favorites and favorite items of a project changed since a date.
    /// </summary>
    public class FavoriteStructure
    {
        public List<Favorite> FavoriteDtos { get; set; }

        public List<FavoriteItem> FavoriteItemDtos { get; set; }
    }
}
