/*
 * Defines selectable list items for users and for versions, plus plain data shapes that describe a
 * grid of image tiles.
 */
using System.Reactive.Linq;
using LannoDor.Core.Extensions;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.Browse;

public class SelectableUserItemViewModel : SelectableItemViewModel
{
    public User User { get; }
    public Guid Id => User.UserId;
    public string Name => User.FullName;
    public string FirstName => User.FirstName;
    public string LastName => User.LastName;
    public string Email => User.Email;
    /// <summary>
    /// Joins the first letters of the first and last names; a null name adds nothing, so Ada
    /// Lovelace gives AL and a missing last name gives A.
    /// </summary>
    public string Acronym => $"{User.FirstName?.FirstOrDefault()}{User.LastName?.FirstOrDefault()}";

    public Guid UserProjectRelationId => User.UserProjectRelationId;

    public string Initials => User.ToInitials();

    public bool IsCurrentUser { get; }

    public SelectableUserItemViewModel(User user, bool selected = false, bool isCurrentUser = false)
    {
        User = user;
        Selected = selected;
        IsCurrentUser = isCurrentUser;
    }

    /// <summary>
    /// Maps each selection change to this item, so a subscriber that merges the streams of many
    /// users can tell which one changed.
    /// </summary>
    public IObservable<SelectableUserItemViewModel> UserSelectedChanged()
    {
        return SelectedChanged().Select(_ => this);
    }
}

public class SelectableVersionItemViewModel : SelectableItemViewModel
{
    public Guid Id { get; set; }
    public string VersionName { get; set; }
    public DateTimeOffset VersionDate { get; set; }
}

public class TileCollection
{
    public int TileSize { get; set; }
    public int HorizontalTileCount { get; set; }
    public int VerticalTileCount { get; set; }
    /// <summary>
    /// Each tile locates itself in the grid by a horizontal and a vertical index.
    /// </summary>
    public TileDefinition[] Tiles { get; set; }
}

public class TileDefinition
{
    public int HorizontalIndex { get; set; }
    public int VerticalIndex { get; set; }
    public Uri ImageUrl { get; set; }
}
