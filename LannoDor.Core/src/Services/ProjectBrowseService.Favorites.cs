/*
 * Loads view models for a set of favorites, keeps those that match the current favorites search
 * query and sorts them. It then queues them to the main thread and returns without waiting for
 * that work to run.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
{
    /// <summary>
    /// Sets the list of favorite items.
    /// </summary>
    public async Task SetFavorites(
        CancellationToken ct,
        Context context,
        IEnumerable<FavoriteFull> favorites)
    {
        var items = await CreateFavoriteItemViewModels(favorites)
            .ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Awaiting Take(1) yields the current query value; Rx throws if the sequence completes
        // with no value.
        var query = await _favoritesSearchQuery.Take(1);
        items = items.FilterBySearchPatterns(query);
        items = SortFavoritesGroup(items)
            .ToArray();

        ct.ThrowIfCancellationRequested();

        _dispatcher.ExecuteOnMainThreadAsync(() =>
        {
            // Calls the three-argument overload; its failures are not observed here.
            SetFavorites(context, items, ct).FireAndForget();
        }).FireAndForget();
    }
}
