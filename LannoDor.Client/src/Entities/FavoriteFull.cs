using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A favorite with its owner's name and the folders and documents in it.
    /// </summary>
    public class FavoriteFull : Favorite
    {
        public FavoriteFull()
        {
        }

        public FavoriteFull(Favorite favorite, string ownerName)
        {
            Id = favorite.Id;
            ProjectId = favorite.ProjectId;
            Name = favorite.Name;
            OwnerId = favorite.OwnerId;
            Permission = favorite.Permission;
            UserIds = favorite.UserIds;
            ModifiedOn = favorite.ModifiedOn;
            IsActive = favorite.IsActive;
            IsDirty = favorite.IsDirty;
            OwnerName = ownerName;
        }

        [Ignore]
        public string OwnerName { get; set; }

        [Ignore]
        public List<Folder> Folders { get; set; } = new List<Folder>();

        [Ignore]
        public List<Document> Documents { get; set; } = new List<Document>();

        /// <summary>
        /// Made on the device and not yet sent to the server.
        /// </summary>
        [Ignore]
        public bool CreatedInOfflineMode => IsDirty;

        public int TotalDocumentCount() => (Documents?.Count ?? 0) + (Folders?.Sum(f => f.DocumentCount) ?? 0);
    }
}
