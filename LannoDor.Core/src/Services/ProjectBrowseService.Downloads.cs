/*
 * Keeps the favorites search text in step with user input and builds the header text shown above
 * offline items. UpdateFavoritesSearchQuery reads the first value of _favoritesSearchQuery,
 * publishes the new text only when it differs, then starts UpdateSearch without awaiting it.
 * UpdateContextInfoForOfflineItems picks one of three texts from the multiselection flag and
 * _searchQuery and passes it to SetNewContextInfo.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Settings;
using LannoDor.Logging;
using LannoDor.Core.Helpers;
using MvvmCross;
using LannoDor.Core.ViewModels;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
    : IProjectBrowseService
{
    public async Task UpdateFavoritesSearchQuery(CancellationToken ct, string value)
    {
      var query = await _favoritesSearchQuery.Take(1);

      // An unchanged value publishes nothing and starts no search.
      if (query != value)
      {
        _favoritesSearchQuery.OnNext(value);

        // The search is not awaited, so this method returns before it ends and its outcome is not
        // seen here.
        UpdateSearch(ct).FireAndForget();
      }
    }

    /// <summary>
    /// This is the offline counterpart of UpdateContextInfoForFiles. It shows the selected count, the
    /// totals with size, or the matches by kind.
    /// </summary>
    private async Task UpdateContextInfoForOfflineItems()
    {
      var isActive = await _multiSelectionActivated.Take(1);

      if (isActive == true)
      {
        var nbItems = _offlineItems.Count(x => x.Selected == true);
        await SetNewContextInfo(string.Format(LocalizePlural("multiselection_x_item_selected", nbItems), nbItems));
        // Publishes false when the count is zero, for example after the last selection is cleared.
        _anyItemSelected.OnNext(nbItems > 0);
      }
      else
      {
        var query = await _searchQuery.Take(1);

        // Whitespace-only text counts as no search, so the totals and the size are shown instead
        // of the counts by kind.
        if (string.IsNullOrWhiteSpace(query))
        {
          var nbItems = string.Format(LocalizePlural("x_item", NbItems), NbItems);
          var nbItemsSize = FileSizeHelper.SizeSuffixFromKb(TotalSizeInKb);
          await SetNewContextInfo($"{nbItems} - {nbItemsSize}");
        }
        else
        {
          // Items are counted by concrete type, so an item of any other type falls into none of
          // the three counts.
          var nbFavorites = _offlineItems.OfType<OfflineFavoriteItemViewModel>().Count();
          var nbFolders = _offlineItems.OfType<OfflineFolderItemViewModel>().Count();
          var nbDocuments = _offlineItems.OfType<OfflineDocumentItemViewModel>().Count();

          var nbFavoritesText = string.Format(LocalizePlural("x_favorite", nbFavorites), nbFavorites);
          var nbFoldersText = string.Format(LocalizePlural("x_folder", nbFolders), nbFolders);
          var nbDocumentsText = string.Format(LocalizePlural("x_document", nbDocuments), nbDocuments);

          await SetNewContextInfo(
            $"{nbFavoritesText}, {nbFoldersText}, {nbDocumentsText}"
          );
        }
      }
    }
}
