using System.Collections.Concurrent;
using System.Reactive.Linq;
using Diacritics.Extensions;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using SettingsConstants = LannoDor.Settings.Constants;

namespace LannoDor.Core.Services;

/// <summary>
/// A class for browsing projects in which offline projects may be present.
/// </summary>
public partial class ProjectBrowseService : IProjectBrowseService
{

    public async Task SetFavorites(Context context, IEnumerable<FavoriteItemViewModel> items,
        CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The context update is not awaited. The favorite list and header are updated right
            // away, without waiting for it.
            SetContext(context).FireAndForget();
            _favoriteItems.Clear();
            _favoriteItems.AddRange(items);

            _contextLoaded.OnNext(context);
            await UpdateContextInfo(context);
            // Replacing the serial disposable drops the subscription to the previous favorites'
            // selection changes.
            _itemsSelectedChangeSubcription.Disposable = SubscribeToSelectedChanged(
                items.Select(x => x.SelectedChanged()), _ => UpdateContextInfo().FireAndForget());
        }
        catch (OperationCanceledException)
        {
            // It's fine to ignore this exception, as it is thrown when the operation is cancelled.
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
    }
}
