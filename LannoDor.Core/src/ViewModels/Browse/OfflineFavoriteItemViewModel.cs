/*
 * Offline list entry for a favorite. It holds the favorite and its download record and reports
 * folder, document and total document counts. It computes its size on demand through
 * FavoriteQueryService. Create must be used so the service is injected, and SizeInKb stays null
 * until CalculateSizeAsync runs.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Browse
{
    public class OfflineFavoriteItemViewModel : SelectableOfflineItemViewModel, ISearchableItem
    {
        private readonly FavoriteQueryService _favoriteQueryService;

        public static OfflineFavoriteItemViewModel Create(FavoriteFull favorite, DownloadedItem downloadedItem)
        {
            // IoCConstruct resolves the constructor's FavoriteQueryService, so this needs the
            // MvvmCross IoC provider to be set up.
            var item = Mvx.IoCProvider.IoCConstruct<OfflineFavoriteItemViewModel>();
            item.OfflineItem = downloadedItem;
            item.Favorite = favorite;
            return item;
        }

        public OfflineFavoriteItemViewModel(FavoriteQueryService favoriteQueryService)
        {
            _favoriteQueryService = favoriteQueryService;
        }

        public async Task<long> CalculateSizeAsync()
        {
            // Stores the result in SizeInKb, which raises its change, then returns it with null
            // mapped to 0.
            SizeInKb = await _favoriteQueryService.GetFavoriteSizeInKb(Favorite);
            return SizeInKb.GetValueOrDefault();
        }

        public FavoriteFull Favorite { get; private set; }

        public override Guid GetId() => Favorite.Id;
        public override string GetName() => Favorite.Name;

        public string Name => Favorite.Name;
        /// <summary>
        /// FolderCount and DocumentCount are the sizes of the favorite's direct Folders and
        /// Documents lists, while TotalDocumentCount is computed separately by an extension method.
        /// </summary>
        public int FolderCount => Favorite.Folders.Count;
        public int DocumentCount => Favorite.Documents.Count;
        public int TotalDocumentCount => Favorite.TotalDocumentCount();

        public override ItemType ItemType => ItemType.Favorite;
        public string[] SearchableText => new[] { Favorite.Name.LowerizedNoDiacritics() };
    }
}
