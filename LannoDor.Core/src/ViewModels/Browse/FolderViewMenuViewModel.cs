/*
 * Builds the context menu for one selected item on a browse screen and routes each chosen entry to
 * a command on the view model that opened the menu. InitMenuItems picks the entries from the
 * caller's type, the selected Value, whether the device is a phone, and two flags that Prepare
 * reads from the navigation parameter. Each action method checks the caller's type and runs the
 * matching command through ExecuteIfPossible. When the caller is any other type, the action does
 * nothing.
 */
using Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using System.Collections.Generic;

namespace LannoDor.Core.ViewModels.Browse;

public class FolderViewMenuViewModel : AbstractContextMenu<BaseViewModel, SelectableItemViewModel>
{
    /// <summary>
    /// When true, InitMenuItems skips all four favorite entries: add, delete, remove and rename.
    /// </summary>
    private bool _hideFavorite;
    public override void Prepare(LegacyNavigationModel parameter)
    {
        _hideFavorite = parameter.Get("hideFavorite", hf => hf.SafeToBool());
        _canShareWithLink = parameter.Get("canShareWithALink", cs => cs.SafeToBool());
    }

    /// <summary>
    /// Shows the share-a-link entry, but only on devices that are not phones.
    /// </summary>
    private bool _canShareWithLink;

    /// <summary>
    /// Only a FolderViewModel caller can add a favorite; menus opened from other screens ignore
    /// this action.
    /// </summary>
    private void AddToFavorites(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is not FolderViewModel folder)
            return;

        folder.AddItemToFavorite.ExecuteIfPossible(value);
    }

    private void RenameFavorite(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is not FavoritesViewModel favorites)
            return;

        favorites.RenameFavorite.ExecuteIfPossible(value);
    }


    /// <summary>
    /// Serves both the folder screen's remove entry and the favorites screen's delete entry,
    /// running RemoveItemFromFavorite or DeleteFavorite depending on the caller.
    /// </summary>
    private void RemoveFromFavorites(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.RemoveItemFromFavorite.ExecuteIfPossible(value);
        
        if (callingViewModel is FavoritesViewModel favorites)
            favorites.DeleteFavorite.ExecuteIfPossible(value);
    }

    private void ShareFavorite(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is not FavoritesViewModel favorites)
            return;

        favorites.ShareFavoriteCommand.ExecuteIfPossible(value);
    }

    /// <summary>
    /// The type checks are independent ifs, so each supported caller type runs its own
    /// RemoveItemFromOffline command.
    /// </summary>
    private void RemoveFromOffline(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.RemoveItemFromOffline.ExecuteIfPossible(value);

        if (callingViewModel is OfflineItemsViewModel offline)
            offline.RemoveItemFromOffline.ExecuteIfPossible(value);
        
        if (callingViewModel is FavoritesViewModel favoritesvm)
            favoritesvm.RemoveItemFromOffline.ExecuteIfPossible(value);
    }

    private void AddToOffline(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.MakeItemAvailableOffline.ExecuteIfPossible(value);

        if (callingViewModel is FavoritesViewModel favoritesvm)
            favoritesvm.MakeItemAvailableOffline.ExecuteIfPossible(value);
    }

    private void Download(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.DownloadItem.ExecuteIfPossible(value);

        if (callingViewModel is FavoritesViewModel favoritesvm)
            favoritesvm.DownloadItem.ExecuteIfPossible(value);
    }

    private void ShareALink(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.ShareItemWithALink.ExecuteIfPossible(value);

        if (callingViewModel is FavoritesViewModel favorites)
            favorites.ShareItemWithALink.ExecuteIfPossible(value);
    }

    /// <summary>
    /// Only FolderViewModel is handled, which matches InitMenuItems adding this entry only for that
    /// caller.
    /// </summary>
    private void OpenWith(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.OpenWithCommand.ExecuteIfPossible(value);
    }

    private void ViewRevisions(BaseViewModel callingViewModel, SelectableItemViewModel value)
    {
        if (callingViewModel is FolderViewModel folder)
            folder.ViewRevisionsCommand.ExecuteIfPossible(value);
    }

    /// <summary>
    /// The list order is the display order. For example, the owner of a favorite on the favorites
    /// screen sees delete, share, rename, then one offline entry and download.
    /// </summary>
    protected override IList<ContextMenuItem> InitMenuItems()
    {
        var menuItems = new List<ContextMenuItem>();

        // On phones the folder screen's add and remove favorite entries and the share-a-link entry
        // are left out.
        var isPhone = DeviceInfo.FormFactor == FormFactor.Phone;

        if (!_hideFavorite)
        {
            // The "== true" test makes a caller that is not a FolderViewModel count as unable to
            // add a favorite.
            if ((CallingViewModel as FolderViewModel)?.CanAddFavorite == true && !isPhone)
            {
                menuItems.Add(new ContextMenuItem
                {
                    Action = AddToFavorites,
                    Name = TextSource.GetText("favorite_action_addtofavorite"),
                    ImageUrl = "res:icon_favorite",
                    ContextColorType = ContextColorType.Neutral
                });
            }

            if (CallingViewModel is FavoritesViewModel)
            {
                // Deleting and sharing a favorite are offered only to its owner.
                if (Value is FavoriteItemViewModel && (Value as FavoriteItemViewModel).CurrentUserIsOwner)
                {
                    menuItems.Add(new ContextMenuItem
                    {
                        Action = RemoveFromFavorites,
                        Name = TextSource.GetText("favorite_action_deletefavorite"),
                        ImageUrl = "res:icon_delete",
                        ContextColorType = ContextColorType.Destructive
                    });

                    menuItems.Add(new ContextMenuItem
                    {
                        Action = ShareFavorite,
                        Name = TextSource.GetText("share_favorite"),
                        ImageUrl = "res:iconLayerPublic",
                        ContextColorType = ContextColorType.Neutral
                    });
                }
            }

            if ((CallingViewModel as FolderViewModel)?.CanRemoveFromFavorite == true && !isPhone)
            {
                menuItems.Add(new ContextMenuItem
                {
                    Action = RemoveFromFavorites,
                    Name = TextSource.GetText("favorite_action_removefromfavorite"),
                    ImageUrl = "res:icon_delete",
                    ContextColorType = ContextColorType.Neutral
                });
            }

            if (CallingViewModel is FavoritesViewModel)
            {
                // Rename is likewise owner-only, and it is added after the remove entry, so it
                // shows up below delete and share.
                if (Value is FavoriteItemViewModel && (Value as FavoriteItemViewModel).CurrentUserIsOwner)
                {
                    menuItems.Add(new ContextMenuItem
                    {
                        Action = RenameFavorite,
                        Name = TextSource.GetText("favorite_action_renamefavorite"),
                        ImageUrl = "res:icon_rename",
                        ContextColorType = ContextColorType.Neutral
                    });
                }
            }
        }

        // Every caller except HomeViewModel gets exactly one offline entry: remove when the item
        // is already offline, add otherwise.
        if (CallingViewModel is not HomeViewModel)
        {
            if (GetIsOffline())
            {
                menuItems.Add(new ContextMenuItem
                {
                    Action = RemoveFromOffline,
                    Name = TextSource.GetText("offline_action_removeoffline"),
                    ImageUrl = "res:icon_remove_from_offline",
                    ContextColorType = ContextColorType.Destructive
                });
            }
            else
            {
                menuItems.Add(new ContextMenuItem
                {
                    Action = AddToOffline,
                    Name = TextSource.GetText("offline_action_setoffline"),
                    ImageUrl = "res:icon_offline",
                    ContextColorType = ContextColorType.Neutral
                });
            }
        }

        if (CallingViewModel is FavoritesViewModel || CallingViewModel is FolderViewModel)
        {
            menuItems.Add(new ContextMenuItem
            {
                Action = Download,
                Name = TextSource.GetText("multiselection_download"),
                ImageUrl = "res:icon_download",
                ContextColorType = ContextColorType.Neutral
            });
        }

        // Items that are not documents, such as folders, count as viewer-supported. They therefore
        // get the "share a link" label and never the open-with or revisions entries.
        var isViewerSupported = (Value as DocumentItemViewModel)?.IsViewerSupported ?? true;

        if (_canShareWithLink && !isPhone)
        {
            menuItems.Add(new ContextMenuItem
            {
                Action = ShareALink,
                Name = isViewerSupported ? TextSource.GetText("multiselection_sharealink") : TextSource.GetText("share"),
                ImageUrl = "res:icon_share",
                ContextColorType = ContextColorType.Neutral
            });
        }

        // Open-with and revision history are offered only for documents the viewer cannot show,
        // and only on the folder screen.
        if (CallingViewModel is FolderViewModel && !isViewerSupported)
        {
            menuItems.Add(new ContextMenuItem
            {
                Action = OpenWith,
                Name = TextSource.GetText("file_open_with"),
                ImageUrl = "res:icon_open_in",
                ContextColorType = ContextColorType.Neutral
            });

            menuItems.Add(new ContextMenuItem
            {
                Action = ViewRevisions,
                Name = TextSource.GetText("document_view_revisions"),
                ContextColorType = ContextColorType.Neutral
            });
        }

        return menuItems;
    }
    
    /// <summary>
    /// Offline-list items always count as offline; downloadable items use their IsOffline flag, and
    /// any other value counts as not offline.
    /// </summary>
    private bool GetIsOffline()
    {
        if (Value is SelectableOfflineItemViewModel)
        {
            return true;
        }

        return Value is SelectableDownloadableItemViewModel downloadableItem && downloadableItem.IsOffline;
    }
}
