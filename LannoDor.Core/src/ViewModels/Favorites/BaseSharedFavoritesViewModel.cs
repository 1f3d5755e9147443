/*
 * Adds no behaviour of its own to BaseViewModel; it only stores the two services handed to its
 * constructor, without null checks, in read-only fields that derived view models use directly.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using MvvmCross.ViewModels;
using LannoDor.Core.Navigation;
using LannoDor.Core.Extensions;
using Models.Navigation;
using LannoDor.Core.Messages.Favorites;
using MvvmCross.Commands;

namespace LannoDor.Core.ViewModels.Favorites;

/// <summary>
/// Base for the shared-favourites screens, giving them the favourite and project services.
/// </summary>
public class BaseSharedFavoritesViewModel : BaseViewModel
{
    protected readonly IFavoriteService _favoriteService;
    /// <summary>
    /// Taken as the concrete ProjectService type rather than an interface, so every derived view
    /// model must be given that class itself.
    /// </summary>
    protected readonly ProjectService _projectService;

    public BaseSharedFavoritesViewModel(IFavoriteService favoriteService, ProjectService projectService)
    {
        _favoriteService = favoriteService;
        _projectService = projectService;
    }
}
