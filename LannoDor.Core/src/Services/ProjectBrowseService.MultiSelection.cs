/*
 * Handles the multi-selection mode and the context banner shown while browsing. The current values
 * of the `_multiSelectionActivated`, `_anyItemSelected` and `_currentContextInfo` observables are
 * read by awaiting `Take(1)`. `_currentContext` decides which collection is touched: `_items` for
 * files, `_offlineItems` for offline items, and for favorites either `_favoriteItems` or `_items`.
 * After changing selections or the mode, the banner text is rebuilt through `SetNewContextInfo`.
 */
#nullable enable

using Diacritics.Extensions;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Storage;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.ResxLocalization;
using Newtonsoft.Json;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ContextType = LannoDor.Core.Services.Entities.ContextType;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService
{
    public async Task SetMultiSelectionActivated(bool value)
    {
        // Returning early on an unchanged value keeps the current selections and skips rebuilding
        // the banner.
        var isActivated = await _multiSelectionActivated.Take(1);
        if (isActivated == value)
            return;

        _multiSelectionActivated.OnNext(value);

        // Whether the mode is switched on or off, every selected item in the list for the current
        // context is unselected.
        switch (_currentContext.ContextType)
        {
            case ContextType.Files:
                foreach (var item in _items.Where(x => x.Selected))
                    item.Selected = false;
                break;
            case ContextType.OfflineItems:
                foreach (var item in _offlineItems.Where(x => x.Selected))
                    item.Selected = false;
                break;
            case ContextType.Favorites:
                // With neither `FavoriteId` nor `FolderId` set, the favorites root is listed from
                // `_favoriteItems`; inside a favorite or one of its folders, the contents are in
                // `_items`.
                if (!_currentContext.FavoriteId.HasValue && !_currentContext.FolderId.HasValue)
                {
                    foreach (var item in _favoriteItems.Where(x => x.Selected))
                        item.Selected = false;
                }
                else
                {
                    foreach (var item in _items.Where(x => x.Selected))
                        item.Selected = false;
                }
                break;
        }

        await UpdateContextInfo();
    }

    public async Task UpdateSyncStatus(SyncStatusStrings syncStatus)
    {
        var contextInfo = await _currentContextInfo.Take(1);
        // Without an existing banner there is no text or image to keep, so the sync status is not
        // shown.
        if (contextInfo == null)
            return;

        await SetNewContextInfo(contextInfo.Text, contextInfo.ImageName, contextInfo.SpinImage, syncStatus);
    }

    public async Task<bool> ToggleSelectUnselectAll()
    {
        // If any item is selected, this call unselects all; otherwise it selects all, flipping
        // only items whose state differs. With none selected, `shouldUnselectAll` is false, every
        // item becomes selected and true is returned.
        var shouldUnselectAll = await _anyItemSelected.Take(1);

        switch (_currentContext.ContextType)
        {
            case ContextType.Files:
                foreach (var item in _items.Where(x => x.Selected == shouldUnselectAll))
                    item.Selected = !shouldUnselectAll;
                break;
            case ContextType.OfflineItems:
                foreach (var item in _offlineItems.Where(x => x.Selected == shouldUnselectAll))
                    item.Selected = !shouldUnselectAll;
                break;
            case ContextType.Favorites:
                // In favorites, selections change only while multi-selection is on, yet the
                // toggled result is still returned.
                if (await _multiSelectionActivated.Take(1))
                {
                    if (!_currentContext.FavoriteId.HasValue && !_currentContext.FolderId.HasValue)
                    {
                        foreach (var item in _favoriteItems.Where(x => x.Selected == shouldUnselectAll))
                            item.Selected = !shouldUnselectAll;
                    }
                    else
                    {
                        foreach (var item in _items.Where(x => x.Selected == shouldUnselectAll))
                            item.Selected = !shouldUnselectAll;
                    }
                }
                break;
        }

        return !shouldUnselectAll;
    }

    public async Task UpdateFavoritesContextInfo()
    {
        if (await _multiSelectionActivated.Take(1))
        {
            var selectedCount = _favoriteItems.Count(x => x.Selected);
            // With three favorites selected, the plural resource for 3 is formatted with 3, and
            // true is published to `_anyItemSelected`.
            await SetNewContextInfo(string.Format(LocalizePlural("multiselection_x_item_selected", selectedCount), selectedCount), null, false, null);
            _anyItemSelected.OnNext(selectedCount > 0);
        }
        else
        {
            // Outside multi-selection, the banner shows how many favorite items there are.
            var text = string.Format(LocalizePlural("x_item", NbFavoriteItems), NbFavoriteItems);
            await SetNewContextInfo(text ?? "", null, false, null);
        }
    }
}
