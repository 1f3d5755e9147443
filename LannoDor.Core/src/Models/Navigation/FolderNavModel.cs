using System;

namespace Models.Navigation
{
    /// <summary>
    /// Folder nav model.
    /// </summary>
    public class FolderNavModel
    {
        /// <summary>
        /// Gets or sets the project identifier.
        /// </summary>
        /// <value>The project identifier.</value>
        public Guid ProjectId { get; set; }

        /// <summary>
        /// Nullable ids leave folder, parent and favourite unspecified when not set.
        /// </summary>
        public Guid? FolderId { get; set; }

        public Guid? ParentFolderId { get; set; }

        public Guid? FavouriteId { get; set; }

        public bool ComingFromSearchResults { get; set; }

        public bool ShowRecentlyViewed { get; set; }

        /// <summary>
        /// Plain strings, null when no notification or document target is passed.
        /// </summary>
        public string Notification { get; set; }

        public string DocumentNavigation { get; set; }

        public bool IsEndFolder { get; set; }
    }
}
