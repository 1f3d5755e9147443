/*
 * Lets the user pick project members for a shared favorite. Prepare must run first: it stores the
 * project id and the ids that are already selected. StartAsync then loads the project's users and
 * keeps those whose role passes CanBeSharedALayer, sorted by full name, with preselected ones
 * marked. Editing SearchQuery rebuilds the visible Users list from that loaded set. Tapping an
 * item toggles its selection and publishes a message.
 */
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Favorites;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;

using Models.Navigation;

namespace LannoDor.Core.ViewModels.Favorites;

public class SelectUsersForSharedFavoriteViewModel
    : BaseSharedFavoritesViewModel
    , IMvxViewModel<SharedFavouritesNavModel>
{
    /// <summary>
    /// Context returns this value. It is a static field, so changing it affects every instance.
    /// </summary>
    public static string StaticContext = "ManageSharedFavoritesViewModel";

    private readonly ObservableList<SelectableUserItemViewModel> _users = new();
    public SelectUsersForSharedFavoriteViewModel(
        IFavoriteService favoriteService,
        ProjectService projectService
    ) : base(favoriteService, projectService)
    {
    }

    /// <summary>
    /// Stays empty until StartAsync has loaded the users, so a search typed before that lists no one.
    /// </summary>
    private IEnumerable<SelectableUserItemViewModel> _allUsers = [];

    private string _searchQuery;
    private Guid _projectId;
    /// <summary>
    /// This must be non-null by the time StartAsync runs, because Contains is called on it for each
    /// user.
    /// </summary>
    private List<Guid> _selectedUserIds;
    private ICommand _itemSelectedCommand;

    public override string Context => StaticContext;

    public ObservableList<SelectableUserItemViewModel> Users => _users;

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                RefreshItems();
            }
        }
    }

    public string BackText => Localize("back");
    public string Title => Localize("favorite_permission_viewer_title");

    private void RefreshItems()
    {
        // The match is a case-insensitive substring test on first name, last name or email, so the
        // query "an" matches "Dan". The filter is lazy and runs when ReplaceAll enumerates it.
        var items = string.IsNullOrEmpty(_searchQuery)
            ? _allUsers
            : _allUsers.Where(s =>
                    s.FirstName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.LastName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.Email.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0);
        Users.ReplaceAll(items);
    }

    public void Prepare(SharedFavouritesNavModel parameter)
    {
        _projectId = parameter.ProjectId;
        _selectedUserIds = parameter.SelectedIds;
    }

    public override async Task StartAsync()
    {
        await base.StartAsync();
        var usersInProject = await _projectService.GetUsers(_projectId, true, false, false);
        // Null from the service leaves the list and _allUsers empty.
        if (usersInProject == null)
            return;

        var viewModels = usersInProject
            .Where(u => u.ProjectRole.CanBeSharedALayer())
            .OrderBy(uip => uip.FullName)
            .Select(uip => new SelectableUserItemViewModel(uip, false, false)
            {
                Selected = _selectedUserIds.Contains(uip.UserId)
            })
            .ToArray();

        // The same array backs both the visible list and the search source, so item selection
        // state survives filtering. A search typed while the users loaded narrows the list.
        _allUsers = viewModels;
        // Applies any query already typed to the newly loaded users.
        RefreshItems();
    }

    public ICommand ItemSelectedCommand => _itemSelectedCommand ??= new MvxCommand<SelectableUserItemViewModel>(item =>
        {
            item.Selected = !item.Selected;
            // The message carries the item id and its new state, so listeners do not need to read
            // the item themselves.
            _messenger.Publish(new UserSelectedChangedMessage(this, item.Id, item.Selected));
        }
    );
}
