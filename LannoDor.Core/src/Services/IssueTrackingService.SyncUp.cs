/*
 * Uploads queued offline issue-tracking changes to the server and writes the server's answers back
 * into the local user database. SyncUp allows only one run at a time, and InternalSyncUp checks
 * the account and connectivity, opens the repositories and hands them to InternalLoop.
 * InternalLoop walks the ordered queue and sends each action, by its StateType, to a Handle
 * method. That method deserializes the action's State, calls the matching Upload method with false
 * and stores the returned entity, adding to the shared _changesCount. Each finished action is
 * removed and the queue saved at once, and a null upload result throws QueueOperationException,
 * which leads to a 3-second wait and a fresh pass.
 */
using System.Net;
using System.Reactive.Subjects;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using LannoDor.Client;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using LannoDor.Database;
using LannoDor.Logging;
using Exception = System.Exception;

namespace LannoDor.Core.Services
{
    /// <summary>
    ///     Issue tracking service handles cached issue synchronization to server
    /// </summary>
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        /// <summary>
        /// Appends one Update action for an issue property to the current account's queue and
        /// persists the queue. HandleIssue later reads State back as the same IssueUpdateOperation
        /// type, so the serialized shape must stay in step with that reader.
        /// </summary>
        private Task QueueUpdateIssue(IssueSyncQueue.IssueUpdateOperation issueUpdateOperation)
        {
            // RequestDate is the local time of queuing, and InternalLoop prints it in round-trip
            // format when the action executes.
            var issueAction = new IssueSyncQueue.IssueAction
            {
                Operation = IssueSyncQueue.ActionType.Update,
                State = issueUpdateOperation.Serialize(),
                StateType = StateType.Issue,
                RequestDate = DateTimeOffset.Now
            };

            // If the account has no queue entry, the action is dropped and nothing is saved for it.
            if (_issueActions.ContainsKey(_accountService.Account.UserServerId))
                _issueActions[_accountService.Account.UserServerId].Actions.Add(issueAction);

            // The queue is saved whether or not the action was added.
            return SaveQueue();
        }

        /// <summary>
        /// Removes one finished action from the given account's queue in memory only; InternalLoop
        /// calls SaveQueue right after to persist the removal. An account with no queue entry is
        /// ignored.
        /// </summary>
        private void RemoveAction(Client.Entities.Account account, IssueSyncQueue.IssueAction issueAction)
        {
            if (_issueActions.ContainsKey(account.UserServerId))
            {
                _issueActions[account.UserServerId].Actions.Remove(issueAction);
            }
        }

        /// <summary>
        /// Replays a queued custom value action against the server. Each branch deserializes the
        /// same entity type from State and stores the server's returned entity. An operation other
        /// than Create, Update or Delete does nothing, and InternalLoop then removes the action.
        /// </summary>
        private async Task HandleIssueCustomValue(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.IssueCustomValue> issueCustomValueRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var customValue = action.State.Deserialize<Client.Entities.IssueTracking.IssueCustomValue>();
                var request = await UploadNewIssueCustomValue(customValue, false);
                if (request == null)
                {
                    // Throwing here skips RemoveAction in InternalLoop, so the action stays queued
                    // and InternalSyncUp retries the whole pass after its 3-second delay.
                    throw new QueueOperationException();
                }

                // The repository's return value is added to _changesCount, which decides at the
                // end of InternalLoop whether issues get refreshed.
                _changesCount += await issueCustomValueRepo.InsertOrUpdate(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                var customField = action.State.Deserialize<Client.Entities.IssueTracking.IssueCustomValue>();
                var request = await UploadModifiedIssueCustomValue(customField, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueCustomValueRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Delete)
            {
                var customField = action.State.Deserialize<Client.Entities.IssueTracking.IssueCustomValue>();
                var request = await UploadDeletedIssueCustomValue(customField, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                // On Delete the server's returned entity is written back with Update, so the local
                // row is kept with whatever state the server reports.
                _changesCount += await issueCustomValueRepo.Update(request);
            }
        }

        /// <summary>
        /// Replays a custom field value relation change, which is stored on its parent issue rather
        /// than in its own repository. The issue is loaded by IssueId before the branch and used
        /// for its ProjectId. Only Create and Update are handled; a Delete action does nothing and
        /// is then removed by InternalLoop.
        /// </summary>
        private async Task HandleIssueCustomFieldValueRelation(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            var patchAction = action.State.Deserialize<Client.Entities.IssueTracking.IssueCustomFieldValueRelation>();
            var issue = await issueRepo.Find(patchAction.IssueId);

            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var request = await UploadNewIssueCustomFieldValueRelation(issue.ProjectId, patchAction, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                // The new server relation is appended to the issue's existing relations. For
                // example, an issue with two relations ends with three, and the whole issue is
                // then saved.
                issue.FieldValueRelations = issue.FieldValueRelations
                    .Safe()
                    .Concat(new[] { request })
                    .ToArray();

                _changesCount += await issueRepo.InsertOrUpdate(issue);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                // Un erreur est survenu avec l'ancienne version du l'app il faut récupéré sur le serveur pour check le manque
                if (patchAction.IssueId == Guid.Empty && patchAction.FieldId == Guid.Empty && patchAction.ValueId == null)
                {
                    // In this branch the issue is looked up by the relation's own Id, because
                    // IssueId is empty.
                    issue = await issueRepo.Find(patchAction.Id);
                    // Instead of sending the broken patch, the current issue is fetched from the
                    // server and overwrites the local copy.
                    var serverResult = await _serviceClient.GetIssue(issue.ProjectId, issue.Id);

                    if (serverResult.IsSuccessful)
                    {
                        _changesCount += await issueRepo.Update(serverResult.Payload);
                    }

                    // Returning without throwing, even when the server call failed, lets
                    // InternalLoop remove this action, so it is never sent again.
                    return;
                }

                // Normal update path: the server returns an issue, which replaces the local one
                // through Update.
                var request = await UploadModifiedIssueCustomFieldValueRelation(issue.ProjectId, patchAction, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.Update(request);
            }
        }

        /// <summary>
        /// Replays file additions or removals on an issue. The upload result goes straight into the
        /// issue repository. Only Create and Delete are handled, so an Update action passes through
        /// and InternalLoop removes it.
        /// </summary>
        private async Task HandleFiles(IssueSyncQueue.IssueAction action, IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var info = action.State.Deserialize<IssueSyncQueue.IssueFilesOperation>();
                var request = await UploadNewFiles(info, false);
                _changesCount += await issueRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Delete)
            {
                var info = action.State.Deserialize<IssueSyncQueue.IssueFilesOperation>();
                var request = await UploadDeletedFiles(info, false);
                _changesCount += await issueRepo.Update(request);
            }
        }

        /// <summary>
        /// Replays an issue workflow transition that carries a comment. It branches on the stored
        /// IssueStatusAction rather than on the queue operation. Each transition calls its own
        /// Upload method and saves the returned issue with InsertOrUpdate. A status action not
        /// listed here does nothing, and the action is then removed.
        /// </summary>
        private async Task HandleIssueStatusActionWithComment(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            var issueAndMessage = action.State.Deserialize<IssueSyncQueue.IssueStatusActionWithInfo>();
            if (issueAndMessage.Action == IssueStatusAction.SendBack)
            {
                var request = await UploadSendBack(issueAndMessage.Issue, issueAndMessage.Comment, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (issueAndMessage.Action == IssueStatusAction.Complete || issueAndMessage.Action == IssueStatusAction.Validate)
            {
                // Complete and Validate share one upload, which also carries the photo ids stored
                // with the action. The other transitions send only the comment.
                var request = await UploadComplete(issueAndMessage.Issue, new IssueCompletionInfo
                {
                    Comment = issueAndMessage.Comment,
                    PhotoIds = issueAndMessage.PhotoIds
                }, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (issueAndMessage.Action == IssueStatusAction.Retract)
            {
                var request = await UploadRetract(issueAndMessage.Issue, issueAndMessage.Comment, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (issueAndMessage.Action == IssueStatusAction.Reject)
            {
                var request = await UploadReject(issueAndMessage.Issue, issueAndMessage.Comment, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (issueAndMessage.Action == IssueStatusAction.Reopen)
            {
                var request = await UploadReopen(issueAndMessage.Issue, issueAndMessage.Comment, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (issueAndMessage.Action == IssueStatusAction.Close)
            {
                var request = await UploadClose(issueAndMessage.Issue, issueAndMessage.Comment, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
        }

        /// <summary>
        /// Replays whole-issue actions. Create uploads the stored issue, Update sends a
        /// single-property patch, and every other operation is treated as a delete.
        /// </summary>
        private async Task HandleIssue(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var issue = action.State.Deserialize<Client.Entities.IssueTracking.Issue>();
                var request = await UploadNewIssue(issue, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                // The patch holds project id, issue id, property name, new value and old value.
                // The local issue is loaded too and passed along with them to UploadModifiedIssue.
                var patchAction = action.State.Deserialize<IssueSyncQueue.IssueUpdateOperation>();
                var issue = await issueRepo.Find(patchAction.IssueId);
                var request = await UploadModifiedIssue(issue, patchAction.ProjectId,
                    patchAction.IssueId, patchAction.Property, patchAction.Value, patchAction.OldValue, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.Update(request);
            }
            else
            {
                // Any operation that is neither Create nor Update lands here, not only Delete.
                var issue = action.State.Deserialize<Client.Entities.IssueTracking.Issue>();
                var request = await UploadDeleteIssue(issue, false);

                // The delete upload returns a bool rather than an entity, so false plays the role
                // of null in the other branches.
                if (!request)
                {
                    throw new QueueOperationException();
                }

                await issueRepo.DeleteByKey(issue.Id);
                // DeleteByKey's result is not used, so a successful delete counts as exactly one
                // change.
                _changesCount += 1;
            }
        }

        /// <summary>
        /// Replays a replacement of an issue's task list. Only Update is handled, and the returned
        /// issue is saved with InsertOrUpdate. Other operations do nothing and are then removed.
        /// </summary>
        private async Task HandleIssueTask(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                var req = action.State.Deserialize<IssueSyncQueue.IssueTasksUpdateOperation>();
                var request = await UploadIssueTasks(req.ProjectId, req.IssueId, req.IssueTasks, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueRepo.InsertOrUpdate(request);
            }
        }

        /// <summary>
        /// Replays issue location actions in the location repository. Create saves the server's
        /// location with InsertOrUpdate, while Update and Delete write it back with Update, so a
        /// deleted location row is kept with the server's state.
        /// </summary>
        private async Task HandleIssueLocation(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.IssueLocation> issueLocationRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var issueLocation = action.State.Deserialize<Client.Entities.IssueTracking.IssueLocation>();
                var request = await UploadNewIssueLocation(issueLocation, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueLocationRepo.InsertOrUpdate(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                var issueLocation = action.State.Deserialize<Client.Entities.IssueTracking.IssueLocation>();
                var request = await UploadModifiedIssueLocation(issueLocation, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueLocationRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Delete)
            {
                var issueLocation = action.State.Deserialize<Client.Entities.IssueTracking.IssueLocation>();
                var request = await UploadDeletedIssueLocation(issueLocation, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueLocationRepo.Update(request);
            }
        }

        /// <summary>
        /// Replays photo additions, description edits and removals. All three branches write the
        /// returned issue with Update, because the photos are stored on the issue.
        /// </summary>
        private async Task HandlePhoto(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var photos = action.State.Deserialize<IssueSyncQueue.IssuePhotos>();
                var request = await UploadNewPhoto(photos, false);

                _changesCount += await issueRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                var photoInfo = action.State.Deserialize<IssueSyncQueue.IssuePhotos>();
                var request = await UploadPhotoDescription(photoInfo, false);

                _changesCount += await issueRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Delete)
            {
                var photos = action.State.Deserialize<IssueSyncQueue.IssuePhotos>();
                var request = await UploadDeletedPhoto(photos, false);

                _changesCount += await issueRepo.Update(request);
            }
        }

        /// <summary>
        /// Public entry point for pushing the queue. A call made while a run is in progress returns
        /// at once and does not wait for that run to finish.
        /// </summary>
        public async Task SyncUp()
        {
            // The check and the set of _isRunning happen under one lock, so two callers cannot
            // both see false and both start a run.
            lock (_lock)
            {
                if (_isRunning)
                {
                    return;
                }

                _isRunning = true;
            }

            try
            {
                // InternalSyncUp runs on the thread pool. Its retries are recursive calls inside
                // this same task, so _isRunning stays true until every retry pass has ended.
                await Task.Run(InternalSyncUp).Safe();
            }
            finally
            {
                // Reset in finally so that a thrown or faulted run cannot leave the service locked
                // out of later syncs.
                _isRunning = false;
            }
        }

        /// <summary>
        /// One sync pass plus any retries. It does nothing without an account, without connectivity
        /// or with an empty queue. Otherwise it opens the repositories, runs InternalLoop, signals
        /// progress through _syncNotifier and decides from the outcome whether to run again.
        /// </summary>
        private async Task InternalSyncUp()
        {
            Client.Entities.Account account = _accountService.Account;
            if (account == null || !_connectivityService.IsConnected)
            {
                return;
            }

            // Checked before opening any repository, so an empty queue costs no database work.
            if (!HasAnyChangesInQueue())
            {
                return;
            }

            var issueRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.Issue>().ConfigureAwait(false);
            var categoryRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueCategory>().ConfigureAwait(false);
            var issueTypeRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueType>().ConfigureAwait(false);
            var issueLocationRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueLocation>().ConfigureAwait(false);
            var issueCustomValuesRepo =
                await _userDb.GetRepository<Client.Entities.IssueTracking.IssueCustomValue>().ConfigureAwait(false);
            var issueTaskRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueTask>().ConfigureAwait(false);
            var issuePhotoRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssuePhoto>().ConfigureAwait(false);
            var issueFileRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueFile>().ConfigureAwait(false);
            var issueCommentRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueComment>().ConfigureAwait(false);
            var issueHistoryRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.IssueHistory>().ConfigureAwait(false);
            // hasChanges is set only when InternalLoop returns normally. If a later action throws,
            // changes already saved by earlier actions in that pass do not trigger a refresh.
            bool hasChanges = false;
            bool retryAtEnd = true;

            try
            {
                // True is pushed before any upload and false in finally, so subscribers always see
                // a matching end signal, whatever exception occurs.
                _syncNotifier.OnNext(true);
                hasChanges = await InternalLoop(
                    account,
                    issueRepo,
                    categoryRepo,
                    issueTypeRepo,
                    issueLocationRepo,
                    issueCustomValuesRepo,
                    issueTaskRepo,
                    issueFileRepo,
                    issuePhotoRepo,
                    issueCommentRepo,
                    issueHistoryRepo)
                    .ConfigureAwait(false);
            }
            catch (QueueOperationException e)
            {
                // The failed action is still queued and retryAtEnd stays true. After the delay the
                // next pass begins again from the start of the ordered list, and that action is
                // retried.
                e.LogException("QueueOperationException occurred while syncing queue, waiting 3 seconds and retrying.");
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            catch (HttpRequestException e)
            {
                // An HTTP failure stops retrying in this run. The failing action stays queued for
                // the next call to SyncUp.
                e.LogException("Http exception occured while synching queue, moving on");
                retryAtEnd = false;
            }
            catch (Exception e)
            {
                e.LogException();
                retryAtEnd = false;
            }
            finally
            {
                // The refresh is not awaited, so the run can end before the refreshed issues are
                // loaded.
                if (hasChanges)
                {
                    RefreshIssues().FireAndForget();
                }

                _syncNotifier.OnNext(false);
            }

            // A QueueOperationException leaves retryAtEnd true, so the whole pass starts again.
            // It ends when the queue is empty, the account is gone, the device is offline, or any
            // other exception occurs.
            if (retryAtEnd)
            {
                // A successful pass also leaves retryAtEnd true. The next pass then sends actions
                // queued in the meantime, or returns at HasAnyChangesInQueue once the queue is
                // empty.
                await Task.Yield();
                await InternalSyncUp();
            }
        }

        /// <summary>
        /// Executes the ordered queue once, in order, and reports whether any local rows changed.
        /// Several repositories are passed in, but the loop hands only the issue, category, type,
        /// location and custom value repositories to handlers. Custom field values and their
        /// relations, for example, are written through the issue repository.
        /// </summary>
        private async Task<bool> InternalLoop(
            Client.Entities.Account account,
            IRepository<Client.Entities.IssueTracking.Issue> issueRepo,
            IRepository<Client.Entities.IssueTracking.IssueCategory> categoryRepo,
            IRepository<Client.Entities.IssueTracking.IssueType> issueTypeRepo,
            IRepository<Client.Entities.IssueTracking.IssueLocation> issueLocationRepo,
            IRepository<Client.Entities.IssueTracking.IssueCustomValue> issueCustomValuesRepo,
            IRepository<Client.Entities.IssueTracking.IssueTask> issueTaskRepo,
            IRepository<Client.Entities.IssueTracking.IssueFile> issueFileRepo,
            IRepository<Client.Entities.IssueTracking.IssuePhoto> issuePhotoRepo,
            IRepository<Client.Entities.IssueTracking.IssueComment> issueCommentRepo,
            IRepository<Client.Entities.IssueTracking.IssueHistory> issueHistoryRepo)
        {
            // GetOrderedListForSync decides the order, and an empty result ends the pass with no
            // change reported.
            var actionsToExecute = GetOrderedListForSync();
            if (actionsToExecute.Any() == false)
            {
                return false;
            }

            // The counter is reset once per pass, and every handler adds to it. For example, two
            // updates that each return 1 give 2, so the method returns true.
            _changesCount = 0;

            _logger.Debug($"In Queue: {actionsToExecute.Count} items");

            foreach (var action in actionsToExecute)
            {
                _logger.Debug(
                    $"Executing item {action.StateType}:{action.Operation} from {action.RequestDate:O} [Data: {action.State}]");
                switch (action.StateType)
                {
                    case StateType.Issue:
                        await HandleIssue(action, issueRepo);
                        break;
                    case StateType.IssueStatusActionWithComment:
                        await HandleIssueStatusActionWithComment(action, issueRepo);
                        break;
                    case StateType.IssueCategory:
                        await HandleCategory(action, categoryRepo);
                        break;
                    case StateType.IssueType:
                        await HandleList(action, issueTypeRepo);
                        break;
                    case StateType.IssueComment:
                        await HandleComment(action, issueRepo);
                        break;
                    case StateType.IssuePhoto:
                        await HandlePhoto(action, issueRepo);
                        break;
                    case StateType.IssueTasks:
                        await HandleIssueTask(action, issueRepo);
                        break;
                    case StateType.IssueLocation:
                        await HandleIssueLocation(action, issueLocationRepo);
                        break;
                    case StateType.IssueCustomField:
                    {
                        // An upload that fails with the message
                        // should_use_custom_field_value_relation is replayed as a field value
                        // relation on the issue instead. Any other exception propagates and ends
                        // the pass.
                        try
                        {
                            await HandleIssueCustomValue(action, issueCustomValuesRepo);
                        }
                        catch (Exception e) when (e.Message == "should_use_custom_field_value_relation")
                        {
                            await HandleIssueCustomFieldValueRelation(action, issueRepo);
                        }

                        break;
                    }
                    case StateType.IssueCustomFieldValueRelation:
                        await HandleIssueCustomFieldValueRelation(action, issueRepo);
                        break;
                    case StateType.IssueFiles:
                        await HandleFiles(action, issueRepo);
                        break;

                    default:
                        // An unknown state type throws, which ends this run. The action stays
                        // queued and is tried again on the next call to SyncUp.
                        throw new ArgumentOutOfRangeException();
                }

                // Removal and saving happen after each action, not once at the end. If a later
                // action throws, every action before it is already gone from the saved queue and
                // will not be sent twice.
                RemoveAction(account, action);
                await SaveQueue(account);
            }

            // Only repository counts decide the result, so a pass whose handlers wrote nothing
            // returns false.
            return _changesCount > 0;
        }

        /// <summary>
        /// Fetches one issue for queue replay and turns access failures into a local deactivation.
        /// Success returns the server copy. Forbidden or NotFound returns the local issue, or a new
        /// one holding only the id, with IsActive set to false. Any other failure returns null.
        /// </summary>
        private async Task<Client.Entities.IssueTracking.Issue> GetIssueFromServerForQueueSync(Guid projectId, Guid issueId)
        {
            var result = await _serviceClient.GetIssue(projectId, issueId);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            if (result.StatusCode == HttpStatusCode.Forbidden || result.StatusCode == HttpStatusCode.NotFound)
            {
                var issueRepo = await _userDb.GetRepository<Client.Entities.IssueTracking.Issue>();
                // When no local row exists, the returned issue carries only its id and the
                // inactive flag. Its other fields keep their defaults.
                var issue = await issueRepo.Find(issueId) ?? new Client.Entities.IssueTracking.Issue()
                {
                    Id = issueId
                };
                issue.IsActive = false;
                return issue;
            }

            return null;
        }

        /// <summary>
        /// Replays IssueType actions in the type repository with the same pattern as the other
        /// handlers. Create saves with InsertOrUpdate, Update and Delete write the server's entity
        /// back with Update, and a null result throws QueueOperationException so the action stays
        /// queued.
        /// </summary>
        private async Task HandleList(IssueSyncQueue.IssueAction action,
            IRepository<Client.Entities.IssueTracking.IssueType> issueTypeRepo)
        {
            if (action.Operation == IssueSyncQueue.ActionType.Create)
            {
                var issueType = action.State.Deserialize<Client.Entities.IssueTracking.IssueType>();
                var request = await UploadNewIssueType(issueType, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueTypeRepo.InsertOrUpdate(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Update)
            {
                var issueType = action.State.Deserialize<Client.Entities.IssueTracking.IssueType>();
                var request = await UploadModifiedIssueType(issueType, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueTypeRepo.Update(request);
            }
            else if (action.Operation == IssueSyncQueue.ActionType.Delete)
            {
                var issueType = action.State.Deserialize<Client.Entities.IssueTracking.IssueType>();
                var request = await UploadDeletedIssueType(issueType, false);
                if (request == null)
                {
                    throw new QueueOperationException();
                }

                _changesCount += await issueTypeRepo.Update(request);
            }
        }

        /// <summary>
        /// Starts or joins the download of the current project's data. It returns without syncing
        /// when offline, and concurrent callers share one in-flight task instead of starting
        /// duplicates.
        /// </summary>
        public async Task SyncDownCurrentProject()
        {
            if (!_connectivityService.IsConnected)
            {
                return;
            }

            // A task in any final state counts as finished, so only a task that is still running
            // is reused. Task.IsCompleted is also true for faulted and canceled tasks.
            if (_currentSyncDown == null ||
                _currentSyncDown.IsCompleted ||
                _currentSyncDown.IsFaulted ||
                _currentSyncDown.IsCanceled)
            {
                // CurrentProjectId is read only when a new task starts. A caller arriving while a
                // download runs awaits that download, for whichever project it began with.
                _currentSyncDown = SyncDownInternal(CurrentProjectId);
            }

            // Awaiting the shared task passes its exception, if any, to every caller that awaits
            // it.
            await _currentSyncDown;
        }
    }
}
