/*
 * Loads a project's issue configuration, its open issues and the documents they point at from the
 * user database, then builds issue models and pushes them to the main thread.
 * LoadIssuesOfLatestRevisionsOfProjectIfExisting is a lighter query that projects a project's
 * active issues through a caller's selector. LoadIssues holds _queryIssuesLock while it works, so
 * two loads never query at once. It publishes its token in _activeLoadIssuesToken. It refreshes
 * the observable configuration collections before building models, because the models read
 * IssueCustomFields. Each run gets a session Guid, and every timing log line carries it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;

#endregion

namespace LannoDor.Core.Services;
/// <summary>
/// Model for the Issues Service
/// </summary>
public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    /// <summary>
    /// Issues point at a document's first revision, so they hold for its latest revision too.
    /// Nothing is returned before the user database is open.
    /// </summary>
    public async Task<TResult[]> LoadIssuesOfLatestRevisionsOfProjectIfExisting<TResult>(Guid projectId, Func<Issue, TResult> selector, System.Threading.CancellationToken token, bool ignoreClose = false)
    {
        // Before the user database is open the caller gets an empty array, not an exception.
        if (_userDb == null)
            return Array.Empty<TResult>();

        var issueRepo = await _userDb.GetRepository<Issue>().ConfigureAwait(false);
        // Only issues tied to a document are returned. Closed ones are still fetched here and
        // filtered in memory below.
        var issues = await issueRepo.List(i => i.ProjectId == projectId && i.IsActive && i.DocumentId != null).ConfigureAwait(false);
        // Cancellation is checked only after the query finishes, so a cancelled call still pays
        // for the query but runs no selector.
        token.ThrowIfCancellationRequested();

        // With ignoreClose true, closed issues are kept. Otherwise any issue whose Status is
        // Closed is dropped before the selector runs.
        return issues.Where(i => ignoreClose || i.Status != IssueStatus.Closed).Select(selector).ToArray();
    }

    /// <summary>
    /// Load the issues for a project.
    /// </summary>
    /// <param name="projectId">Project ID</param>
    /// <returns></returns>
    public async Task LoadIssues(Guid projectId)
    {
        var stopwatch = new Stopwatch();
        var session = Guid.NewGuid();
        // previous is read before Start, so it is zero and the first timing log shows the total
        // time since start.
        var previous = stopwatch.Elapsed;
        stopwatch.Start();
        _logger.Info($"LoadIssues Start - {session}");
        var cancelDisposable = new CancellationDisposable();
        // Disposing this CancellationDisposable cancels ct. Storing it in _loadIssuesDisposable
        // lets the holder of that field end this load.
        _loadIssuesDisposable.Disposable = cancelDisposable;
        var ct = cancelDisposable.Token;
        _activeLoadIssuesToken = ct;
        var locked = false;

        try
        {
            // If ct is cancelled while waiting, WaitAsync throws before locked is set, so the
            // finally block will not release a lock this load never took.
            await _queryIssuesLock.WaitAsync(ct);
            locked = true;
            var issueCategoryRepo = await _userDb.GetRepository<IssueCategory>().ConfigureAwait(false);
            var issueTypeRepo = await _userDb.GetRepository<IssueType>().ConfigureAwait(false);
            var issueLocationRepo = await _userDb.GetRepository<IssueLocation>().ConfigureAwait(false);
            var issueCustomFieldRepo = await _userDb.GetRepository<IssueCustomField>().ConfigureAwait(false);
            var issueCustomValueRepo = await _userDb.GetRepository<IssueCustomValue>().ConfigureAwait(false);
            var issuePriorityRepo = await _userDb.GetRepository<IssuePriority>().ConfigureAwait(false);
            var issueRepo = await _userDb.GetRepository<Issue>().ConfigureAwait(false);
            var docRepo = await _userDb.GetRepository<Document>().ConfigureAwait(false);

            var issueCategories = await issueCategoryRepo.List(c => c.IsActive && c.ProjectId == projectId).ConfigureAwait(false);

            var issueLists = await issueTypeRepo.List(l => l.ProjectId == projectId && l.IsActive).ConfigureAwait(false);

            var issueLocations = await issueLocationRepo.List(l => l.ProjectId == projectId && l.IsActive).ConfigureAwait(false);

            var issueCustomFields = await issueCustomFieldRepo.List(c => c.ProjectId == projectId && c.IsActive).ConfigureAwait(false);

            var issueCustomValues = await issueCustomValueRepo.List(c => c.ProjectId == projectId && c.IsActive).ConfigureAwait(false);

            // Unlike the other configuration lists, priorities are listed without a project or
            // IsActive filter.
            var issuePriorities = await issuePriorityRepo.List().ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            _logger.Info($"Load of issue configs : {stopwatch.Elapsed} - {session}");
            previous = stopwatch.Elapsed;
            // Closed issues are excluded at the query, so the models built below cover open and
            // other non-closed statuses only.
            var issueRows = await issueRepo.List(i => i.ProjectId == projectId && i.IsActive && i.Status != IssueStatus.Closed).ConfigureAwait(false);
            _logger.Info($"Load of issues({issueRows.Count}) : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;

            #region Documents

            ct.ThrowIfCancellationRequested();
            // Distinct keeps each document id once even when many issues share a document. For
            // example, ids [A, A, B] give [A, B].
            var documentIds = issueRows.Where(i => i.DocumentId.HasValue).Select(i => i.DocumentId).Distinct().ToArray();
            var documents = new List<Document>();
            // The ids are split into groups sized by Constants.Repository.QueryLimit, and each
            // group becomes one query, which bounds each Contains list.
            foreach (var docBatch in documentIds.Split(Constants.Repository.QueryLimit))
            {
                // Only current revisions are kept, matched either by their own Id or by
                // RevisionOf. If an issue points at first revision A and current revision B has
                // RevisionOf = A, then B is loaded.
                documents.AddRange(await docRepo.List(d => d.ProjectId == projectId && d.IsActive && d.IsCurrentRevision && (docBatch.Contains(d.Id) || docBatch.Contains(d.RevisionOf))).ConfigureAwait(false));
                ct.ThrowIfCancellationRequested();
            }

            _logger.Info($"Load of documents({documents.Count}) : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;

            #endregion

            // With no active categories the method returns here, before any collection is touched,
            // so the collections keep their previous contents. The lock is still released in
            // finally.
            if (issueCategories.None())
                return;

            ct.ThrowIfCancellationRequested();
            // The collections are changed only inside this dispatcher callback, on the main
            // thread. Each one is cleared and refilled, so its contents are replaced rather than
            // merged.
            await _dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                IssueCategories.Clear();
                if (issueCategories != null)
                {
                    foreach (var category in issueCategories)
                    {
                        IssueCategories.Add(category);
                    }
                }
                IssueTypes.Clear();
                if (issueLists != null)
                {
                    foreach (var list in issueLists)
                    {
                        IssueTypes.Add(list);
                    }
                }

                IssueLocations.Clear();
                if (issueLocations != null)
                {
                    foreach (var location in issueLocations)
                    {
                        IssueLocations.Add(location);
                    }
                }

                IssueCustomFields.Clear();
                if (issueCustomFields != null)
                {
                    foreach (var customField in issueCustomFields)
                    {
                        IssueCustomFields.Add(customField);
                    }
                }

                IssueCustomValues.Clear();
                if (issueCustomValues != null)
                {
                    foreach (var customValue in issueCustomValues)
                    {
                        IssueCustomValues.Add(customValue);
                    }
                }

                IssuePriorities.Clear();
                if (issuePriorities != null)
                {
                    foreach (var priority in issuePriorities)
                    {
                        IssuePriorities.Add(priority);
                    }
                }
            })
            .ConfigureAwait(false);
            _logger.Info($"Updating Collections : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;

            ct.ThrowIfCancellationRequested();
            // OnlyOnRanToCompletion means that if GetUsers faults or is cancelled, the
            // continuation is cancelled. Awaiting it then throws TaskCanceledException, which the
            // OperationCanceledException handler below logs as a cancellation.
            _usersInProject = (await _projectService.GetUsers(projectId, false, true)
            .ContinueWith(task => task.Result.ToImmutableArray(), TaskContinuationOptions.OnlyOnRanToCompletion).ConfigureAwait(false));
            _logger.Info($"get _usersInProject : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;

            ct.ThrowIfCancellationRequested();
            var issues = new List<IssueModel>();
            foreach (var issue in issueRows)
            {
                // Each lookup yields null when the issue's id is missing from the loaded active
                // list.
                var issueCategory = issueCategories.FirstOrDefault(c => c.Id == issue.CategoryId);
                var issueType = issueLists.FirstOrDefault(l => l.Id == issue.TypeId);
                var issueLocation = issueLocations.FirstOrDefault(l => l.Id == issue.LocationId);
                var issuePriority = issuePriorities.FirstOrDefault(p => p.Id == issue.PriorityId);

                // IssueCustomFields, refreshed on the main thread above, is passed here rather
                // than the local list. Both hold the same items at this point.
                var issueModel = issue.ToIssueModel(_loadedProject, _usersInProject, issueCategory, issueType,
                    issueLocation, issuePriority, IssueCustomFields);

                if (issue.DocumentId != null)
                {
                    // The issue points at the document's first revision, so its current revision
                    // is found by RevisionOf.
                    issueModel.Document = documents.FirstOrDefault(d => d.Id == issue.DocumentId || d.RevisionOf == issue.DocumentId);
                }

                issues.Add(issueModel);
                // Checking after each model lets a long build stop between issues.
                ct.ThrowIfCancellationRequested();
            }

            var issueSpan = stopwatch.Elapsed - previous;
            // Zero issues use a divisor of 1 to avoid dividing by zero. For example, 300 ms over 3
            // issues logs about 100 ms per item.
            var perItem = issueSpan / (issues.Count == 0 ? 1 : issues.Count);
            _logger.Info($"Built issuesModel({issues.Count}) : {issueSpan} (~{perItem} by item) - {session}");
            previous = stopwatch.Elapsed;

            ct.ThrowIfCancellationRequested();
            await _dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                // The closure captures previous, so passing it by ref lets
                // UpdateAnnotationsIfNeeded advance the timing baseline on the main thread.
                UpdateAnnotationsIfNeeded(issues, stopwatch, ref previous, session);
            })
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the load quietly. Anything already applied to the collections
            // stays.
            _logger.Info($"LoadIssues TaskCancelled : {stopwatch.Elapsed} - {session}");
        }
        finally
        {
            try
            {
                // Only a load that took the lock releases it; one cancelled while waiting does not.
                // Release sits in its own try with an empty catch, so any exception it throws is
                // swallowed and the stopwatch is still stopped and the final timing logged.
                if (locked)
                    _queryIssuesLock.Release();
            }
            catch { }
            // Stopping and logging in finally gives every path, whether completed, returned early
            // or cancelled, a final "Done" timing with the session id.
            stopwatch.Stop();
            _logger.Info($"LoadIssues Done : {stopwatch.Elapsed} - {session}");
        }
    }
}
