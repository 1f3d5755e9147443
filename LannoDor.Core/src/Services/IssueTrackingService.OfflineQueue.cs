/*
 * Runs an action against the server when the device is connected, or through a queue function
 * otherwise, then saves the resulting entity in the user database. On the connected path it first
 * waits for the sync notifier to report no sync in progress. It falls back to the queue function
 * when the server call throws HttpRequestException. The caller supplies both functions, and either
 * path's result goes to the TResult repository through InsertOrUpdate.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using MvvmCross.ViewModels;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    private async Task<TResult?> InsertQueueIfNotConnected<T, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TResult>(string callerMethod, T item, Func<T, Task<TResult?>> syncFunction, Func<T, Task<TResult?>> queueFunction)
        where TResult : class, new()
    {
        TResult? entry;

        if (_connectivityService.IsConnected)
        {
            _logger.Debug("Syncing action for " + callerMethod);

            // Take(1) makes the await finish at the first false value from _syncNotifier, so the
            // server call never overlaps a running sync; if false never arrives, this call never
            // finishes.
            await _syncNotifier.Where(isSync => !isSync).Take(1);

            try
            {
                entry = await syncFunction(item);
            }
            catch (HttpRequestException)
            {
                _logger.Debug("Queuing action for " + callerMethod + " because of HttpRequest failure.");
                entry = await queueFunction(item);
            }

            // A null from either function on the connected path returns null without writing
            // anything to the database.
            if (entry is null)
            {
                return default;
            }
        }
        else
        {
            _logger.Debug("Queuing action for " + callerMethod);
            entry = await queueFunction(item);
        }

        IRepository<TResult> repo = await _userDb.GetRepository<TResult>();
        await repo.InsertOrUpdate(entry);

        return entry;
    }
}
