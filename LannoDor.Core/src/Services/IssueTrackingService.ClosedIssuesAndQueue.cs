/*
 * Loads the loaded project's closed issues on demand and merges them into Issues, and holds the
 * helpers for the offline action queue and for error reporting. LoadClosedIssuesAsync takes
 * _queryIssuesLock and then _loadClosedIssuesLock, checks ClosedIssuesLoaded both before and after
 * waiting, and reads issues and their documents from the user database. It builds models from the
 * metadata lists and replaces Issues on the main thread. The queue helpers keep _issueActions
 * keyed by UserServerId: AddToQueue appends an action and persists it through SaveQueue,
 * GetOrderedListForSync replays it by RequestDate, and HandleCategory and HandleComment add stored
 * row counts to _changesCount.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Xml;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;


public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    /// <summary>
    /// Completes without error when cancelled: cancellation at the inner lock or at any checkpoint
    /// is caught and logged, and ClosedIssuesLoaded stays false so a later call tries again.
    /// </summary>
    public async Task LoadClosedIssuesAsync()
    {
        // Unlocked fast path: with no project loaded or closed issues already merged, neither
        // semaphore is touched.
        if (_loadedProject == null || ClosedIssuesLoaded)
            return;

        // The outer lock makes this load wait for any other holder of _queryIssuesLock before it
        // reads Issues.
        await _queryIssuesLock.WaitAsync(_activeLoadIssuesToken);
        try
        {
            var sw = new Stopwatch();
            var session = Guid.NewGuid();
            sw.Start();

            _logger.Info($"LoadClosedIssuesAsync Start - {session}");

            // Records whether the inner semaphore was actually acquired, so the finally block
            // releases it only in that case and not when WaitAsync threw on cancellation.
            var closedLockTaken = false;
            try
            {
                await _loadClosedIssuesLock.WaitAsync(_activeLoadIssuesToken);
                closedLockTaken = true;

                // in case the task got cancelled while waiting, or another active task already loaded closed issues
                if (ClosedIssuesLoaded)
                {
                    _logger.Info(
                        $"Loading of closed issues cancelled since a previous task completed before this one.");
                    return;
                }

                _activeLoadIssuesToken.ThrowIfCancellationRequested();

                // The project id is copied to a local before the awaits, and the query predicates
                // below use that value.
                var projectId = _loadedProject.Id;
                var issueRepo = await _userDb.GetRepository<Issue>().ConfigureAwait(false);
                var documentRepo = await _userDb.GetRepository<Document>().ConfigureAwait(false);

                // Only active rows with Closed status for this project; open issues are expected
                // to be in Issues already.
                var closedIssues =
                    await issueRepo.List(i => i.ProjectId == projectId && i.IsActive && i.Status == IssueStatus.Closed)
                        .ConfigureAwait(false);

                _logger.Info($"Load of closed issues({closedIssues.Count}) : {sw.Elapsed} - {session}");

                // An empty result still counts as loaded, so later calls return at the fast path
                // instead of querying again.
                if (closedIssues.None())
                {
                    ClosedIssuesLoaded = true;
                    return;
                }

                _activeLoadIssuesToken.ThrowIfCancellationRequested();

                // Issues without a document are skipped, and Distinct keeps each referenced
                // document id once even when many issues share it.
                var issueDocumentIds = closedIssues.Where(i => i.DocumentId.HasValue).Select(i => i.DocumentId)
                    .Distinct().ToArray();
                var documents = new List<Document>();
                // One document query runs per batch returned by Split, with cancellation checked
                // between batches.
                foreach (var docBatch in issueDocumentIds.Split(Constants.Repository.QueryLimit))
                {
                    // Matching on RevisionOf as well as Id, limited to current revisions, lets an
                    // issue that points at an older revision id find the current revision whose
                    // RevisionOf is that id.
                    documents.AddRange(await documentRepo.List(d => d.ProjectId == projectId &&
                                                                    d.IsActive && d.IsCurrentRevision &&
                                                                    (docBatch.Contains(d.Id) ||
                                                                     docBatch.Contains(d.RevisionOf)))
                        .ConfigureAwait(false));
                    _activeLoadIssuesToken.ThrowIfCancellationRequested();
                }

                _logger.Info($"Load of documents for closed issues({documents.Count}) : {sw.Elapsed} - {session}");

                _activeLoadIssuesToken.ThrowIfCancellationRequested();

                var closedIssuesModel = new List<IssueModel>();
                foreach (var issue in closedIssues)
                {
                    // FirstOrDefault yields null for an id missing from the metadata lists, and
                    // that null is passed to ToIssueModel unchanged.
                    var category = IssueCategories.FirstOrDefault(ic => ic.Id == issue.CategoryId);
                    var issueType = IssueTypes.FirstOrDefault(il => il.Id == issue.TypeId);
                    var issueLocation = IssueLocations.FirstOrDefault(il => il.Id == issue.LocationId);
                    var issuePriority = IssuePriorities.FirstOrDefault(ip => ip.Id == issue.PriorityId);

                    var issueModel = issue.ToIssueModel(_loadedProject, _usersInProject, category, issueType,
                        issueLocation, issuePriority, IssueCustomFields);

                    if (issue.DocumentId != null)
                    {
                        // Takes the first loaded document whose Id or RevisionOf equals the
                        // issue's document id; the property is left unset when the issue has none.
                        issueModel.Document = documents.FirstOrDefault(d =>
                            d.Id == issue.DocumentId || d.RevisionOf == issue.DocumentId);
                    }

                    closedIssuesModel.Add(issueModel);

                    _activeLoadIssuesToken.ThrowIfCancellationRequested();
                }

                _logger.Info($"Built closed issuesModel({closedIssuesModel.Count}) : {sw.Elapsed} - {session}");
                _activeLoadIssuesToken.ThrowIfCancellationRequested();

                // Sort by DueDate only
                var merged = Issues.Concat(closedIssuesModel.Select(m => new IssueItemViewModel(m)))
                    .OrderByDescending(i => i.IssueDetails.DueDate).ToArray();

                _logger.Info($"Built merged issues({merged.Length}) : {sw.Elapsed} - {session}");
                _activeLoadIssuesToken.ThrowIfCancellationRequested();

                // Replacing the collection and updating annotations happen together on the main
                // thread, and the load waits for both before setting the flag.
                await _dispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    Issues.ReplaceAll(merged);
                    _annotationService.UpdateAnnotationsIfNeeded(closedIssuesModel);
                    _logger.Info($"Added {closedIssuesModel.Count} closed issues to collection - {session}");
                }).ConfigureAwait(false);

                // Set only after the merge reached the UI, so a cancellation at any earlier step
                // leaves the load repeatable.
                ClosedIssuesLoaded = true;
            }
            catch (OperationCanceledException)
            {
                _logger.Info($"LoadClosedIssuesAsync TaskCancelled : {sw.Elapsed} - {session}");
            }
            finally
            {
                try
                {
                    if (closedLockTaken)
                        _loadClosedIssuesLock.Release();
                }
                catch
                {
                }

                sw.Stop();
                _logger.Info($"LoadClosedIssuesAsync Done : {sw.Elapsed} - {session}");
            }
        }
        finally
        {
            try
            {
                _queryIssuesLock.Release();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// For each assignee, keeps the smallest status value over all of their tasks; for example
    /// tasks with values 2 and 0 give 0. Users are sorted by FullName, and an unassigned entry with
    /// status -1 is always appended last.
    /// </summary>
    private List<UserStatus> GetIssueAssigneesWithStatus()
    {
        return Issues
            .SelectMany(i => i.IssueDetails.Tasks)
            .Where(task => task.Assignee != null)
            .Select(task => new UserStatus()
            {
                User = task.Assignee!, Status = task.Status
            })
            .GroupBy(s => s.User.UserId)
            .Select(g => g.OrderBy(s => s.Status)
                .First()) // pick the status with smallest enum value
            .OrderBy(s => s.User.FullName)
            .Concat(new[]
            {
                new UserStatus()
                {
                    User = GetUnassignedUser(),
                    Status = (IssueStatus)(-1)
                }
            })
            .ToList();
    }

    /// <summary>
    /// Reads selection from the current Issues, so it must run before Issues is replaced; each
    /// selected item is looked up by Id in newIssues, and a match there gets Selected = true.
    /// </summary>
    private void SyncCurrentlySelectedIssues(IssueItemViewModel[] newIssues)
    {
        Issues
            .Where(i => i.Selected)
            .Select(issue => newIssues.FirstOrDefault(newIssue => newIssue.IssueDetails.Id == issue.IssueDetails.Id))
            .Trim()
            .Do(i => i.Selected = true);
    }

    /// <summary>
    /// Runs the upload when the device is online and the queueing branch otherwise, and stores
    /// the result in the user database (InsertQueueIfNotConnected); null when it did not go through.
    /// </summary>
    private Task<TResult?> SyncOrQueue<T, TResult>(T item,
        Func<T, Task<TResult?>> syncFunction, Func<T, Task<TResult?>> queueFunction,
        [CallerMemberName] string callerMethod = "Unknown")
        where TResult : class, new()
        => InsertQueueIfNotConnected(callerMethod, item, syncFunction, queueFunction);

    /// <summary>
    /// Files go as arrays, which have no table of their own: uploaded or queued, nothing stored.
    /// </summary>
    private async Task<TItem[]?> SyncOrQueue<TItem>(TItem[] items,
        Func<TItem[], Task<TItem[]?>> syncFunction, Func<TItem[], Task<TItem[]?>> queueFunction,
        [CallerMemberName] string callerMethod = "Unknown")
        => _connectivityService.IsConnected ? await syncFunction(items) : await queueFunction(items);

    /// <summary>
    /// Forwards callerMethod explicitly so the name passed on is the original caller's rather than
    /// this method's.
    /// </summary>
    private async Task<TResult?> SyncOrQueueWithChildren<T, TChild, TResult>(T item, TChild[] children,
        Func<T, Task<TResult?>> syncFunction, Func<T, Task<TResult?>> queueFunction,
        [CallerMemberName] string callerMethod = "Unknown")
        where TChild : class, new() where TResult : class, new() => await SyncOrQueue(item, syncFunction, queueFunction, callerMethod);

    /// <summary>
    /// Never rethrows: cancellation is silent, and any other exception is logged and turned into an
    /// alert.
    /// </summary>
    private async Task WrapWithErrorHandling(Func<Task> task)
    {
        try
        {
            await task.Invoke();
        }
        catch (OperationCanceledException)
        {
            // do nothing
        }
        catch (Exception e)
        {
            _logger.Error(e);
            // The alert is not awaited, so the wrapper returns right after logging; the exception
            // message serves as a localization key, and the generic text is used when the lookup
            // returns null.
            _dispatcher.ExecuteOnMainThreadAsync(async () =>
            {
                var errorMessage = e.Message;
                if (string.IsNullOrWhiteSpace(errorMessage) && e is UnauthorizedException)
                    errorMessage = "generic_forbidden_message";
                
                await Mvx.IoCProvider!.Resolve<IAsyncAlert>().ShowSystem(_localize.GetText("error"),
                    _localize.GetText(errorMessage) ?? _localize.GetText("generic_error_message"),
                    _localize.GetText("ok"));
            }).FireAndForget();
        }
    }

    /// <summary>
    /// Returns default, null for reference types, whenever the task was cancelled or failed.
    /// </summary>
    private async Task<TReturn?> WrapWithErrorHandling<TReturn>(Func<Task<TReturn?>> task)
    {
        try
        {
            return await task.Invoke();
        }
        catch (OperationCanceledException)
        {
            // do nothing
        }
        catch (Exception e)
        {
            _logger.Error(e);
            _dispatcher.ExecuteOnMainThreadAsync(async () =>
            {
                var errorMessage = e.Message;
                if (string.IsNullOrWhiteSpace(errorMessage) && e is UnauthorizedException)
                    errorMessage = "generic_forbidden_message";
                
                await Mvx.IoCProvider!.Resolve<IAsyncAlert>().ShowSystem(_localize.GetText("error"),
                    _localize.GetText(errorMessage) ?? _localize.GetText("generic_error_message"),
                    _localize.GetText("ok"));
            }).FireAndForget();
        }

        return default;
    }

    /// <summary>
    /// Converts a value to text: TimeSpan becomes an XML duration (1 h 30 min gives "PT1H30M"),
    /// DateTimeOffset uses the round-trip "O" format, and task arrays are serialized. A boxed
    /// nullable boxes as its underlying type, so the nullable checks match the same values.
    /// </summary>
    private string? GetStringValue(object? value)
    {
        if (value == null) return null;

        if (value is TimeSpan || value is TimeSpan?)
            return XmlConvert.ToString((TimeSpan)value);

        if (value is DateTimeOffset || value is DateTimeOffset?)
            return ((DateTimeOffset)value).ToString("O");

        if (value is IssueTask[])
            return value.Serialize();

        return value.ToString();
    }

    /// <summary>
    /// Throws when the flag is true, with the given text as the exception message.
    /// </summary>
    private void DenyIfIsDirect(bool isDirect, string errorMessageLocation)
    {
        if (isDirect) throw new InvalidOperationException(errorMessageLocation);
    }

    /// <summary>
    /// The exception message is _errorKeyFormat filled with the entity type name, for example
    /// "IssueCategory".
    /// </summary>
    private async Task ThrowIfDuplicateExists<T>(Expression<Func<T, bool>> predicate) where T : class, new()
    {
        var itemRepo = await _userDb.GetRepository<T>().ConfigureAwait(false);

        if (await itemRepo.Exists(predicate)) throw new InvalidOperationException(string.Format(_errorKeyFormat, typeof(T).Name));
    }

    /// <summary>
    /// Replays one queued category action; Upload is called with false as its second argument.
    /// Create is stored with InsertOrUpdate, while Update and Delete both store the returned row
    /// with Update. A null result throws QueueOperationException, and other operations do nothing.
    /// </summary>
    private async Task HandleCategory(IssueSyncQueue.IssueAction action, IRepository<IssueCategory> categoryRepo)
    {
        if (action.Operation == IssueSyncQueue.ActionType.Create)
        {
            var result = await UploadNewIssueCategory(action.State!.Deserialize<IssueCategory>(), false);
            if (result == null) throw new QueueOperationException();

            _changesCount += await categoryRepo.InsertOrUpdate(result);
        }
        else if (action.Operation == IssueSyncQueue.ActionType.Update)
        {
            var result = await UploadModifiedIssueCategory(action.State!.Deserialize<IssueCategory>(), false);
            if (result == null) throw new QueueOperationException();

            _changesCount += await categoryRepo.Update(result);
        }
        else if (action.Operation == IssueSyncQueue.ActionType.Delete)
        {
            var result = await UploadDeletedIssueCategory(action.State!.Deserialize<IssueCategory>(), false);
            if (result == null) throw new QueueOperationException();

            _changesCount += await categoryRepo.Update(result);
        }
    }

    /// <summary>
    /// Only Create is replayed: uploading a comment returns its Issue, and that issue row is
    /// inserted or updated.
    /// </summary>
    private async Task HandleComment(IssueSyncQueue.IssueAction action, IRepository<Issue> issueRepo)
    {
        if (action.Operation == IssueSyncQueue.ActionType.Create)
        {
            var issueComment = action.State!.Deserialize<IssueComment>();
            var issue = await UploadNewComment(issueComment, false);
            if (issue == null) throw new QueueOperationException();

            _changesCount += await issueRepo.InsertOrUpdate(issue);
        }
    }

    /// <summary>
    /// Uses only the current account's entry; each Actions list is copied with ToArray, and the
    /// result is ordered by RequestDate, oldest first.
    /// </summary>
    private IList<IssueSyncQueue.IssueAction> GetOrderedListForSync()
    {
        return _issueActions
            .Where(a => a.Key == _accountService.Account?.UserServerId)
            .SelectMany(a => a.Value.Actions.ToArray())
            .OrderBy(a => a.RequestDate).ToArray();
    }

    /// <summary>
    /// False when the account has no entry, because the default pair has a null Value, and false
    /// when its action list is empty.
    /// </summary>
    private bool HasAnyChangesInQueue() =>
        _issueActions
            .FirstOrDefault(a => a.Key == _accountService.Account?.UserServerId).Value?.Actions.Any() == true;

    /// <summary>
    /// With no account given and none signed in, saves each queued account's list using the Account
    /// stored in its entry.
    /// </summary>
    private async Task SaveQueue(Account? account = null)
    {
        account ??= _accountService.Account;

        if (account == null)
        {
            foreach (var userServerId in _issueActions.Keys)
                await SaveQueue(_issueActions[userServerId].Account);
        }
        else
        {
            // no queue entry for this account means there is nothing to save
            if (!_issueActions.ContainsKey(account.UserServerId))
                return;

            // we save to the same database we read from in order to pick tasks back up
            var userDb = await _db.GetUserDatabase(_issueActions[account.UserServerId].Account, true);
            // The entire list is serialized under one fixed settings key, so each save overwrites
            // the previous one.
            var settingsRepo = await userDb.GetRepository<Setting>();
            await settingsRepo.InsertOrUpdate(new Setting()
            {
                Key = "Key_Issue_Tracking_Processing_Queue",
                Value = _issueActions[account.UserServerId].Actions.ToArray().Serialize()
            });
        }
    }

    /// <summary>
    /// RequestDate is stamped now, and that timestamp sets the replay order in
    /// GetOrderedListForSync.
    /// </summary>
    private Task AddToQueue(IssueSyncQueue.ActionType operation, StateType type, object state)
    {
        var action = new IssueSyncQueue.IssueAction()
        {
            Operation = operation, State = state.Serialize(), StateType = type, RequestDate = DateTimeOffset.Now
        };

        // If the account has no queue entry, the action is dropped and nothing is saved for it.
        // Account must not be null here.
        if (_issueActions.ContainsKey(_accountService.Account!.UserServerId))
            _issueActions[_accountService.Account!.UserServerId].Actions.Add(action);

        // Persists the current account's full list, including the action just added.
        return SaveQueue();
    }
}
