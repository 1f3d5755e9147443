using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A folder, document or favorite made available offline. A root item is the one the user
    /// picked; the items under it point at it through RootId.
    /// </summary>
    public class DownloadedItem : IKeyEntity, IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public ItemType Type { get; set; }

        public DownloadStatus Status { get; set; }

        public float Progress { get; set; }

        public int RetryNum { get; set; }

        public Guid? ParentFolderId { get; set; }

        public Guid? RootId { get; set; }

        /// <summary>
        /// The favorites this item is offline for, as comma-separated ids.
        /// </summary>
        public string FavoriteIds { get; set; }

        [Ignore]
        public bool IsRoot => RootId == null;

        [Ignore]
        public IEnumerable<Guid> Favorites => string.IsNullOrEmpty(FavoriteIds)
            ? Enumerable.Empty<Guid>()
            : FavoriteIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse);

        [Ignore]
        public bool AllDocumentsAreDownloaded => Status == DownloadStatus.Downloaded;

        [Ignore]
        public bool SomeDocumentsAreBeingDownloaded => Status == DownloadStatus.Queued;

        [Ignore]
        public bool RemainingDocumentsAreBeingProcessed => Status == DownloadStatus.Processing;

        [Ignore]
        public bool AllRemainingDocumentsFailed => Status == DownloadStatus.Error;

        /// <summary>
        /// The document's files are ready on the server, so its download can start (or is done).
        /// </summary>
        [Ignore]
        public bool IsDocumentReadyToBeDownloaded => Status is DownloadStatus.Queued or DownloadStatus.Downloaded or DownloadStatus.Ready;

        public void AddFavoriteId(Guid favoriteId)
        {
            if (!Favorites.Contains(favoriteId))
                FavoriteIds = string.Join(",", Favorites.Append(favoriteId));
        }

        public void RemoveFavoriteId(Guid favoriteId)
        {
            var remaining = Favorites.Where(f => f != favoriteId).ToArray();
            FavoriteIds = remaining.Length == 0 ? null : string.Join(",", remaining);
        }
    }
}
