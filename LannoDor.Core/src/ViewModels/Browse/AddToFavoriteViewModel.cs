/*
 * Lets the user add a set of folders and documents to one or more favorites of the current
 * project, and create new favorites by name on the way. Prepare stores the items from the
 * navigation parameters, and ReadyAsync fixes the project id and fills Favorites, so both must run
 * before AddToFavorite is used. FavoriteSelected toggles each row's Selected flag, and
 * AddToFavorite reads those flags. For each selected favorite, it adds the folder ids and then the
 * document ids. If any selected favorite already has a download item, the items are first checked
 * for offline download, then queued for it after being added. The view closes only when the adding
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Client.Entities;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Browse
{
    public class AddToFavoriteViewModel : BaseViewModel
    {
        private readonly IFavoriteService _favoriteService;
        private readonly DocumentDownloadService _documentDownloadService;
        private readonly FavoriteQueryService _favoriteQueryService;
        private readonly ProjectBrowseService _projectBrowseService;
        private readonly ProjectService _projectService;
        private readonly IAsyncAlert _asyncAlert;

        public AddToFavoriteViewModel(IFavoriteService favoriteService, DocumentDownloadService documentDownloadService, FavoriteQueryService favoriteQueryService, ProjectBrowseService projectBrowseService, IAsyncAlert asyncAlert, ProjectService projectService)
        {
            _favoriteService = favoriteService;
            _documentDownloadService = documentDownloadService;
            _favoriteQueryService = favoriteQueryService;
            _projectBrowseService = projectBrowseService;
            _asyncAlert = asyncAlert;
            _projectService = projectService;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // AddToFavorite enumerates both sequences for every selected favorite, so they have to
            // be set here before that command runs.
            _folders = parameter.Get("folders", f => f.Deserialize<List<Folder>>());
            _documents = parameter.Get("documents", d => d.Deserialize<List<Document>>());
        }

        public override async Task ReadyAsync()
        {
            await base.ReadyAsync();

            // Only the first loaded context is taken, so _projectId stays fixed for this view
            // model even if the browse context changes later.
            var context = await _projectBrowseService.GetAndObserveContextLoaded().Take(1).GetAwaiter();
            _projectId = context.ProjectId;

            var favorites = await _favoriteQueryService.GetFavoritesForProject(_projectId, true);

            foreach (var favorite in favorites)
            {
                Favorites.Add(FavoriteItemViewModel.Create(favorite));
            }

            // With no favorites there is nothing to select, so the user is asked for a new name at
            // once.
            if (!favorites.Any())
            {
                await ShowNewFavoriteNamePrompt();
            }
        }

        private ObservableCollection<FavoriteItemViewModel> _favorites = new ObservableCollection<FavoriteItemViewModel>();
        public ObservableCollection<FavoriteItemViewModel> Favorites
        {
            get
            {
                return _favorites;
            }
            set
            {
                SetProperty(ref _favorites, value);
            }
        }

        private IEnumerable<Folder> _folders;
        private IEnumerable<Document> _documents;
        private Guid _projectId;

        private ICommand _newFavorite;
        public ICommand NewFavorite
        {
            get
            {
                // The command is built on first access and cached, so the view always binds the
                // same instance.
                return _newFavorite ?? (_newFavorite = new MvxAsyncCommand(async () => await ShowNewFavoriteNamePrompt().Safe()));
            }
        }

        private async Task ShowNewFavoriteNamePrompt()
        {
            // A null result ends the flow silently. An empty or whitespace name still reaches the
            // else branch and gets the "name required" message.
            var favoriteName = await _asyncAlert.Prompt(Localize("favorites_create_prompt"), null, Localize("ok"), Localize("cancel"));

            if (favoriteName == null)
            {
                return;
            }

            // Names are compared after trimming but case-sensitively, so " Site A " matches an
            // existing "Site A" while "site a" does not.
            var nameAlreadyExists = Favorites.Any(x => x.Favorite.Name.Trim() == favoriteName.Trim());

            if (!string.IsNullOrWhiteSpace(favoriteName) && !nameAlreadyExists)
            {
                var newFavorite = await _favoriteService.CreateFavorite(favoriteName, _projectId);

                // The list is reloaded only to learn where the new favorite sits in the query
                // order, so the inserted row matches the order ReadyAsync used.
                var allFavorites = await _favoriteQueryService.GetFavoritesForProject(_projectId, true);

                var indexOfNewFavorite = allFavorites.ToList().FindIndex(x => x.Id == newFavorite.Id);

                var newViewModel = FavoriteItemViewModel.Create(new FavoriteFull(newFavorite, CurrentAccount.FullName));
                // The new favorite is preselected so that confirming adds the items to it without
                // another tap.
                newViewModel.Selected = true;

                // FindIndex gives -1 when the new id is missing from the reloaded list; Math.Max
                // turns that into 0, so the row goes to the top instead of throwing.
                Favorites.Insert(Math.Max(0, indexOfNewFavorite), newViewModel);
            }
            else
            {
                await _asyncAlert.ShowSystem(Localize("addtofavorite_title"), nameAlreadyExists ? Localize("favorites_name_already_exists") : Localize("favorites_name_required"), Localize("ok"));
                // The method calls itself after each rejected name, so the prompt repeats until a
                // new, non-blank name is entered or the prompt returns null.
                await ShowNewFavoriteNamePrompt();
            }
        }

        private ICommand _favoriteSelected;
        public ICommand FavoriteSelected
        {
            get
            {
                // Tapping a row only flips its flag; nothing is saved until AddToFavorite runs.
                return _favoriteSelected ?? (_favoriteSelected = new MvxCommand<FavoriteItemViewModel>(
                                          item => item.Selected = !item.Selected));
            }
        }


        private ICommand _addToFavorite;
        public ICommand AddToFavorite
        {
            get
            {
                return _addToFavorite ?? (_addToFavorite = new MvxAsyncCommand(async () =>
                {
                    // The selection is copied once, so later toggles do not change which favorites
                    // this run touches.
                    var selectedFavorites = Favorites.Where(x => x.Selected).ToList();
                    if (!selectedFavorites.Any())
                    {
                        await _asyncAlert.ShowSystem(Localize("addtofavorite_title"), Localize("favorites_must_select_one_favorite"), Localize("ok"));
                        return;
                    }

                    // A selected favorite counts as offline when a download item exists for its
                    // id; with none, the items are only linked and nothing is downloaded.
                    var offlineFavorites = await GetSelectedFavoritesSetHasOffline(selectedFavorites);
                    if (!offlineFavorites.Any())
                    {
                        // Each selected favorite gets two awaited calls, folders first and then
                        // documents, inside one progress scope.
                        using (Progress())
                        {
                            foreach (var favorite in selectedFavorites)
                            {
                                await _favoriteService.AddFavoriteItemToFavorite(favorite.Favorite.Id, favorite.Favorite.ProjectId, _folders.Select(f => f.Id).ToList(), FavoriteItem.ItemType.Folder);
                                await _favoriteService.AddFavoriteItemToFavorite(favorite.Favorite.Id, favorite.Favorite.ProjectId, _documents.Select(f => f.Id).ToList(), FavoriteItem.ItemType.Document);
                            }
                        }
                    }
                    else
                    {
                        // Storage info is needed to build the document rows handed to the offline
                        // validation below.
                        var storageInfo = await _projectService.GetStorageInfo(_projectId);

                        var itemsToDownload = new List<SelectableDownloadableItemViewModel>();
                        itemsToDownload.AddRange(_folders.Select(x => FolderItemViewModel.Create(x)));
                        itemsToDownload.AddRange(_documents.Select(x => DocumentItemViewModel.Create(x, storageInfo, null, 3)));

                        var offlineFavoriteIds = offlineFavorites.Select(x => x.GetId()).ToArray();
                        var validationResult = await _documentDownloadService.GetOfflineDocumentsWithValidation(itemsToDownload, _projectId, offlineFavoriteIds);

                        // Any validation error stops here without adding anything, and the view
                        // stays open.
                        if (validationResult.Error != OfflineValidationError.None)
                        {
                            return;
                        }
                        else if (!IsConnected && validationResult.DocumentsWithTilesState.Any(x => !x.IsDownloaded))
                        {
                            // Offline and with some tiles not yet downloaded, the download could
                            // not be completed, so nothing is added and the user is told why.
                            await _asyncAlert.ShowSystem(Localize("addtofavorite_title"), Localize("favorites_offline_dialog_error_no_connection"), Localize("ok"));
                            return;
                        }
                        using (Progress())
                        {
                            foreach (var favorite in selectedFavorites)
                            {
                                await _favoriteService.AddFavoriteItemToFavorite(favorite.Favorite.Id, favorite.Favorite.ProjectId, _folders.Select(f => f.Id).ToList(), FavoriteItem.ItemType.Folder);
                                await _favoriteService.AddFavoriteItemToFavorite(favorite.Favorite.Id, favorite.Favorite.ProjectId, _documents.Select(f => f.Id).ToList(), FavoriteItem.ItemType.Document);
                            }

                            // Offline download is queued only after every favorite has received
                            // the items, and it uses the validation result from the check above.
                            await _documentDownloadService.AddItemsToOfflineForAddingToFavorite(_projectId, offlineFavoriteIds, itemsToDownload, validationResult, true);
                        }
                    }

                    // Reached only on success; the early returns above leave the view open so the
                    // user can change the selection.
                    await NavigationService.Close(this);
                }));
            }
        }

        /// <summary>
        /// Looks up the download item for each favorite one after another and keeps those that have
        /// one, in input order; an empty input gives an empty list.
        /// </summary>
        private async Task<IList<FavoriteItemViewModel>> GetSelectedFavoritesSetHasOffline(IEnumerable<FavoriteItemViewModel> favorites)
        {
            var result = new List<FavoriteItemViewModel>();

            foreach (var favorite in favorites)
            {
                var downloadItem = await _documentDownloadService.GetDownloadItem(favorite.GetId());

                if (downloadItem != null)
                {
                    result.Add(favorite);
                }
            }

            return result;
        }
    }
}
