/*
 * Lets the user choose one permission (public, private or shared) for one or more favorites and
 * then save it. Prepare(parameter) stores the project and favorite ids. StartAsync loads those
 * favorites, builds the three options, preselects one of them, and subscribes to user-selection
 * messages. PermissionSelectedCommand keeps exactly one option selected; for shared, it also opens
 * the user picker, and the picker's messages fill the shared option's user list through
 * UpdateSelectedUser. SaveCommand sends the selected option and its users to the favorite service,
 * updates the favorites shown locally, and closes the view.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Navigation;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using System;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Core.Messages.Favorites;

namespace LannoDor.Core.ViewModels.Favorites;

public class ManageSharedFavoritesViewModel : BaseSharedFavoritesViewModel, IMvxViewModel<SharedFavouritesNavModel>
{
    private string _title;
    private Guid _projectId;
    private List<Guid> _favoriteIds;
    private readonly ObservableCollection<FavoritePermissionModel> _selectablePermissions = new();
    private List<Favorite> _favorites;
    private readonly ProjectBrowseService _projectBrowseService;
    public static string StaticContext = nameof(ManageSharedFavoritesViewModel);
    public override string Context { get => StaticContext; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public ObservableCollection<FavoritePermissionModel> SelectablePermissions { get => _selectablePermissions; }
    public ICommand _saveCommand;

    /// <summary>
    /// Single throws unless exactly one option is Shared; StartAsync adds it exactly once.
    /// </summary>
    private FavoritePermissionModel SharedPermission { get => _selectablePermissions.Single(p => p.Permission == FavoritePermission.Shared); }

    private ICommand _permissionSelectedCommand;

    public ManageSharedFavoritesViewModel(ProjectBrowseService projectBrowseService, IFavoriteService favoriteService, ProjectService projectService) :
        base(favoriteService, projectService)
    {
        _projectBrowseService = projectBrowseService;
    }

    public override void Prepare()
    {
        Title = Localize("favorite_permission_title");
        base.Prepare();
    }

    /// <summary>
    /// Runs before StartAsync, which reads both stored values.
    /// </summary>
    public void Prepare(SharedFavouritesNavModel parameter)
    {
        _projectId = parameter.ProjectId;
        _favoriteIds = parameter.SelectedIds;
    }

    public override async Task StartAsync()
    {
        await base.StartAsync();

        // Loads every favorite being edited; the count decides how the title and the preselection
        // are set below.
        _favorites = await _favoriteService.GetFavorites(_favoriteIds);

        _selectablePermissions.Add(new FavoritePermissionModel
        {
            Name = Localize("favorite_permission_public"),
            Permission = FavoritePermission.Public,
            Selected = false
        });
        _selectablePermissions.Add(new FavoritePermissionModel
        {
            Name = Localize("favorite_permission_private"),
            Permission = FavoritePermission.Private,
            Selected = false
        });
        _selectablePermissions.Add(new FavoritePermissionModel
        {
            Name = Localize("favorite_permission_shared"),
            Permission = FavoritePermission.Shared,
            Selected = false
        });

        // With exactly one favorite, the title gets that favorite's name appended after a space,
        // and that favorite's current permission is preselected.
        if (_favorites?.Count == 1)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Title);
            sb.Append(" ");
            sb.Append(string.Format(Localize("favorite_permission_title_more"), _favorites.Single().Name));
            Title = sb.ToString();
            // Single throws if the favorite's permission matches none of the three options added
            // above.
            var currentFavoriteSelectablePermission = _selectablePermissions.Single(sp => sp.Permission == _favorites.Single().Permission);
            currentFavoriteSelectablePermission.Selected = true;
        }
        else
        {
            // With several favorites, or when the list is null, Private is preselected.
            _selectablePermissions.Single(sp => sp.Permission == FavoritePermission.Private).Selected = true;
        }

        // Messages arrive on a thread-pool thread, and the subscription is disposed together with
        // Subscriptions.
        _messenger.SubscribeOnThreadPoolThread<UserSelectedChangedMessage>(message => UpdateSelectedUser(message.UserId, message.Selected))
            .DisposeWith(Subscriptions);

    }

    /// <summary>
    /// Adds or removes one user in the shared option's list, so repeated messages never create
    /// duplicates.
    /// </summary>
    private void UpdateSelectedUser(Guid userId, bool selected)
    {
        var currentSharedPermission = SharedPermission;

        // Messages are ignored unless Shared is the current choice.
        if (!currentSharedPermission.Selected)
            return;

        if (selected && !currentSharedPermission.Users.Contains(userId))
        {
            currentSharedPermission.Users.Add(userId);
        }
        else if (!selected && currentSharedPermission.Users.Contains(userId))
        {
            currentSharedPermission.Users.Remove(userId);
        }
    }

    public ICommand PermissionSelectedCommand
    {
        get
        {
            // The command is created once and then reused.
            return _permissionSelectedCommand ??= new MvxCommand<FavoritePermissionModel>(item =>
            {
                // Tapping an option that is already selected keeps its users; only a new choice
                // resets the other options.
                if (!item.Selected)
                {
                    var otherSelectable = _selectablePermissions.Where(sp => sp.Permission != item.Permission).ToList();
                    foreach (var selectablePermission in otherSelectable)
                    {
                        selectablePermission.Selected = false;
                        // Deselected options lose their user lists, so a later save never carries
                        // users that belong to another option.
                        selectablePermission.Users = new List<Guid>();
                    }
                    item.Selected = true;
                }

                if (item.Permission == FavoritePermission.Shared)
                {
                    // For a single favorite, the favorite's existing users seed the picker.
                    if (_favorites.Count == 1)
                    {
                        item.Users = _favorites.Single().Users;
                    }
                    // The picker receives the current user ids as its selection.
                    ShowViewModel<SelectUsersForSharedFavoriteViewModel, SharedFavouritesNavModel>(new SharedFavouritesNavModel
                    {
                        ProjectId = _projectId,
                        SelectedIds = item.Users
                    });
                }
            });
        }

    }

    public ICommand SaveCommand
    {
        get
        {
            return _saveCommand ??= new MvxAsyncCommand(async () =>
            {
                using (Progress(true, true, "progress_loading"))
                {
                    // Requires exactly one selected option, which both StartAsync and
                    // PermissionSelectedCommand maintain.
                    var currentFavoritePermission = _selectablePermissions.Single(sp => sp.Selected);

                    await _favoriteService.UpdateFavoritesPermission(_favoriteIds, _projectId,
                        currentFavoritePermission.Permission, currentFavoritePermission.Users);
                    await _projectBrowseService.ToggleSelectUnselectAll();
                    // The local copies are updated only after the service call returns, and the
                    // new permission goes to every edited favorite.
                    UpdateLocalFavoritesPermission(currentFavoritePermission);
                    await _projectBrowseService.SetMultiSelectionActivated(false);
                    await NavigationService.Close(this);
                }
            });
        }

    }

    private void UpdateLocalFavoritesPermission(FavoritePermissionModel favoritePermission)
    {
        // Filters the favorites shown locally down to the edited ids; ids that are not shown
        // locally are skipped.
        var selectedLocalFavorites = _projectBrowseService.GetObservableFavorites().Where(i => _favoriteIds.Contains(i.Favorite.Id)).ToList();

        foreach (var selectedLocalFavorite in selectedLocalFavorites)
        {
            selectedLocalFavorite.Permission = favoritePermission.Permission;
        }
    }
}
