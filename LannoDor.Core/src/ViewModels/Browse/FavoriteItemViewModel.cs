/*
 * Wraps a FavoriteFull as a selectable, downloadable list item, exposing its name, owner,
 * permission and folder and document counts for display and search. Create marks the item offline
 * only when the download item is a root. The Name and Permission setters write straight into the
 * wrapped favorite and then raise their own change notification, and replacing Favorite
 * re-announces all three counts. Favorites report no parent folder.
 */
using System;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;


namespace LannoDor.Core.ViewModels.Browse
{
    public class FavoriteItemViewModel : SelectableDownloadableItemViewModel, ISearchableItem
    {
        private FavoriteFull _favorite;

        public static FavoriteItemViewModel Create(FavoriteFull favorite, DownloadedItem downloadItem = null)
        {
            return new FavoriteItemViewModel
            {
                Favorite = favorite,
                IsOffline = downloadItem?.IsRoot ?? false,
                DownloadStatus = downloadItem?.Status ?? DownloadStatus.None
            };
        }

        #region Accessors, Properties
        
        public FavoritePermission GetPermission()
        {
            return Favorite.Permission;
        }

        public FavoritePermission Permission
        {
            get
            {
                return GetPermission();
            }

            set
            {
                // Changes the wrapped favorite itself, so other holders of the same FavoriteFull
                // see the new permission.
                Favorite.Permission = value;
                RaisePropertyChanged(() => Permission);
            }
        }

        public override string GetName()
        {
            return Favorite.Name;
        }

        public Guid GetOwnerId()
        {
            return Favorite.OwnerId;
        }
        
        public override Guid GetId()
        {
            return Favorite.Id;
        }

        public override Guid? GetParentFolderId()
        {
            // Favorites have no parent folder, so this is null in every case.
            return null;
        }

        public int GroupOrder { get; set; }

        public FavoriteFull Favorite
        {
            get { return _favorite; }
            set
            {
                // The count notifications are raised even when SetProperty finds the same favorite
                // already set.
                SetProperty(ref _favorite, value);
                RaisePropertyChanged(() => FolderCount);
                RaisePropertyChanged(() => DocumentCount);
                RaisePropertyChanged(() => TotalDocumentCount);
            }
        }

        public bool CurrentUserIsOwner { get; set; }

        public Guid OwnerId => GetOwnerId();

        public string Name
        {
            get
            {
                return GetName();
            }

            set
            {
                Favorite.Name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Reads the wrapped favorite's collections directly, so Favorite must be set before these
        /// counts are read.
        /// </summary>
        public int FolderCount => Favorite.Folders.Count;

        public int DocumentCount => Favorite.Documents.Count;

        public int TotalDocumentCount => Favorite.TotalDocumentCount();

        public override ItemType ItemType => ItemType.Favorite;
        /// <summary>
        /// Only the favorite's name is searchable, normalized the same way as document names.
        /// </summary>
        public string[] SearchableText => new[] { Favorite.Name.LowerizedNoDiacritics() };
        #endregion
    }
}
