/*
 * Extends the issue tracking service with queue diagnostics, status labels, refreshing the issue
 * list and status-changing actions. Send back, retract and prohibit-category each hand SyncOrQueue
 * a starting object, an upload delegate, a fallback delegate and a name, and treat a null result
 * as failure. The send-back and retract fallbacks queue an IssueStatusActionWithInfo and then edit
 * the local issue to approximate the outcome. Successful issue changes are announced through the
 * messenger as IssueUpdatedMessage. GetQueueItemInfo reads queued entries for both the log lines
 * and the status summaries.
 */
using System.Collections.Immutable;
using Microsoft.Maui.ApplicationModel;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Logging;
using LannoDor.Database;
using Diacritics.Extensions;
using LannoDor.Core.Services.IssueSyncQueue;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        /// <summary>
        /// Writes one info line giving the operation, queue count, offline flag, a summary of every
        /// queued item and the issue concerned. The issue comes from queueItem when one is given,
        /// otherwise from CurrentIssue.
        /// </summary>
        private void LogQueueStatus(string operation, IssueSyncQueue.IssueAction? queueItem = null)
        {
            // The count comes from this call, while the item list is read again further down by a
            // separate call.
            var currentCount = GetOrderedListForSync().Count;
            var isOfflineMode = !_connectivityService.IsConnected;
            
            // Zjisti o jaké issue se jedná
            string? issueInfo = null;
            string? statusChange = null;
            if (queueItem != null)
            {
                // When queueItem is given, issueInfo is always set, even if decoding fails. It
                // then reads "Issue: Unknown (ID: )" because a null Guid formats as empty, so the
                // CurrentIssue fallback below is skipped.
                var (issueId, issueTitle, issueCategory, newStatus) = GetQueueItemInfo(queueItem);
                issueInfo = $"Issue: {issueTitle ?? "Unknown"} (ID: {issueId})";
                if (!string.IsNullOrEmpty(issueCategory))
                {
                    issueInfo += $", Category: {issueCategory}";
                }
                if (newStatus.HasValue)
                {
                    // The leading space and arrow let this text be appended directly after
                    // issueInfo, or after the items list when issueInfo is null.
                    statusChange = $" -> Status changed to: {GetStatusText(newStatus.Value)}";
                }
            }
            
            // Zjisti o jaké issue se jedná (pro operace bez queueItem)
            if (issueInfo == null && CurrentIssue != null)
            {
                // For the current issue the Description is logged in the title position.
                issueInfo = $"Issue: {CurrentIssue.Description ?? "Unknown"} (ID: {CurrentIssue.Id})";
                if (CurrentIssue.Category?.Title != null)
                {
                    issueInfo += $", Category: {CurrentIssue.Category.Title}";
                }
            }
            
            // Vytvoř seznam položek ve frontě
            var queueItems = GetOrderedListForSync();
            // For example, a queued Update of an issue titled "Leak" in category "Plumbing" with
            // status OnHold is rendered as "[Update] Leak (Plumbing) → Status: " followed by the
            // localized OnHold text. An entry that cannot be decoded is rendered as "[Update] ?".
            var queueDetails = string.Join(", ", queueItems.Select(item => 
            {
                var (id, title, category, status) = GetQueueItemInfo(item);
                 
                var itemStr = $"[{item.Operation}] {title ?? "?"}";
                if (!string.IsNullOrEmpty(category))
                {
                    itemStr += $" ({category})";
                }
                if (status.HasValue)
                {
                    itemStr += $" → Status: {GetStatusText(status.Value)}";
                }
                return itemStr;
            }));
            
            var message = $"QUEUE {operation}: Count = {currentCount}, Offline = {isOfflineMode}, Items = [{queueDetails}]";
            if (issueInfo != null)
            {
                message += $" | {issueInfo}";
            }
            if (statusChange != null)
            {
                message += statusChange;
            }
            
            _logger.Info(message);
        }
        
        /// <summary>
        /// Deserializes the queued State according to StateType. Only Issue and
        /// IssueStatusActionWithComment entries yield data, so other types, such as IssueCategory
        /// entries queued by UploadCategory, give all nulls. Any exception is swallowed, so logging
        /// cannot fail because of a bad queue entry.
        /// </summary>
        private (Guid? id, string? title, string? category, Client.Entities.IssueTracking.IssueStatus? status) GetQueueItemInfo(IssueSyncQueue.IssueAction? queueItem)
        {
            if (queueItem == null) return (null, null, null, null);
            
            try
            {
                switch (queueItem.StateType)
                {
                    case StateType.Issue:
                        if (queueItem.State.Deserialize<Client.Entities.IssueTracking.Issue>() is { } issue)
                        {
                            return (issue.Id, issue.Title, issue.Category?.Title, issue.Status);
                        }
                        break;
                    case StateType.IssueStatusActionWithComment:
                        if (queueItem.State.Deserialize<IssueStatusActionWithInfo>() is { } actionInfo)
                        {
                            // Status is the issue's status when the action was queued.
                            return (actionInfo.Issue.Id, actionInfo.Issue.Title, actionInfo.Issue.Category?.Title, actionInfo.Issue.Status);
                        }
                        break;
                }
            }
            catch
            {
                // Ignoruj chyby při extrakci
            }
            
            return (null, null, null, null);
        }

        /// <summary>
        /// The status enum name picks the localization key, e.g. OnHold looks up
        /// "IssueStatus_OnHold".
        /// </summary>
        private string GetStatusText(Client.Entities.IssueTracking.IssueStatus status) => _localize.GetText($"IssueStatus_{status}");

        /// <summary>
        /// Wraps the models as view models sorted by due date, then by category title, before
        /// syncing the selection and replacing Issues. Each step logs its duration since previous.
        /// Because previous is passed by ref, the caller's timing continues from the last step.
        /// </summary>
        private void UpdateAnnotationsIfNeeded(List<IssueModel> issuesModel, System.Diagnostics.Stopwatch stopwatch, ref TimeSpan previous, Guid session)
        {
            _annotationService.UpdateAnnotationsIfNeeded(issuesModel);
            _logger.Info($"UpdateAnnotationsIfNeeded : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;

            var issues = issuesModel.Select(issue => new IssueItemViewModel(issue)).OrderBy(x => x.DueDate).ThenBy(x => x.IssueDetails.Category?.Title).ToArray();

            SyncCurrentlySelectedIssues(issues);
            _logger.Info($"SyncCurrentlySelectedIssues : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;
            // The flag is reset when the list is replaced with the new issuesModel contents.
            ClosedIssuesLoaded = false;
            Issues.ReplaceAll(issues);
            _logger.Info($"Issues.ReplaceAll : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;
            // CurrentIssue is rebound to the IssueDetails instance in the new list. If its Id is
            // no longer present, the old object stays current.
            if (CurrentIssue != null && Issues.Select(x => x.IssueDetails.Id).Contains(CurrentIssue.Id))
            {
                CurrentIssue = Issues.First(x => x.IssueDetails.Id == CurrentIssue.Id).IssueDetails;
            }

            _logger.Info($"Set CurrentIssue : {stopwatch.Elapsed - previous} - {session}");
            previous = stopwatch.Elapsed;
        }

        /// <summary>
        /// Returns true only when SyncOrQueue yields an issue, which is then published. A null
        /// CurrentIssue or a null result both give false.
        /// </summary>
        public async Task<bool> SendBackCurrentIssue(string reason)
        {
            if (CurrentIssue is not null)
            {
                var newIssue = await SyncOrQueue(
                    CurrentIssue.ToIssue(),
                    issue => UploadSendBack(issue, reason, true),
                    async issue =>
                    {
                        // The fallback queues the send-back with its reason first, and only then
                        // adjusts the local copy.
                        await AddToQueue(ActionType.Update, StateType.IssueStatusActionWithComment,
                            new IssueStatusActionWithInfo{Action = IssueStatusAction.SendBack, Issue = issue, Comment = reason});
                        if (issue.Status == Client.Entities.IssueTracking.IssueStatus.OnHold)
                        {
                            // All is true for an empty sequence, so an on-hold issue whose task
                            // list is empty also becomes InProgress.
                            if (issue.Tasks.Safe().All(t => t.Status == Client.Entities.IssueTracking.IssueStatus.InProgress))
                            {
                                issue.Status = Client.Entities.IssueTracking.IssueStatus.InProgress;
                            }
                        }
                        // Removes every task assigned to the current account from the local issue,
                        // matched by AssigneeId.
                        issue.Tasks = issue.Tasks.Except(issue.Tasks.Where(t => t.AssigneeId == _accountService.Account.Id)).ToArray();
                        return issue;
                    },
                    "SendBackIssue"
                );
                if (newIssue != null)
                {
                    _messenger.Publish(new IssueUpdatedMessage(this, newIssue));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same pattern as SendBackCurrentIssue but queues a Retract action carrying
        /// the comment.
        /// </summary>
        public async Task<bool> RetractCurrentIssue(string comment)
        {
            if (CurrentIssue is not null)
            {
                var newIssue = await SyncOrQueue(
                    CurrentIssue.ToIssue(),
                    issue => UploadRetract(issue, comment, true),
                    async issue =>
                    {
                        await AddToQueue(ActionType.Update, StateType.IssueStatusActionWithComment,
                            new IssueStatusActionWithInfo{Action = IssueStatusAction.Retract, Issue = issue, Comment = comment});

                        // Locally, the current account's tasks go back to OnHold, and a Done issue
                        // is also moved to OnHold.
                        foreach (var t in issue.Tasks.Safe().Where(t => t.AssigneeId == _accountService.Account.Id))
                            t.Status = Client.Entities.IssueTracking.IssueStatus.OnHold;
                        if (issue.Status == Client.Entities.IssueTracking.IssueStatus.Done) issue.Status = Client.Entities.IssueTracking.IssueStatus.OnHold;
                        return issue;
                    },
                    "RetractIssue"
                );

                if (newIssue is not null)
                {
                    _messenger.Publish(new IssueUpdatedMessage(this, newIssue));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when an issue is selected, it is neither OnHold nor Approved, and some
        /// task's Assignee.UserId equals the current account id. Tasks with a null Assignee never
        /// match.
        /// </summary>
        public bool CanRetractCurrentIssue()
        {
            if (CurrentIssue != null && CurrentIssue.Status != Client.Entities.IssueTracking.IssueStatus.OnHold)
            {
                return CurrentIssue.Tasks.Any(t => t.Assignee?.UserId == _accountService.Account.Id) && CurrentIssue.Status != Client.Entities.IssueTracking.IssueStatus.Approved;
            }

            return false;
        }

        public async Task<bool> ProhibitCurrentIssueCategory()
        {
            if (CurrentIssue is not null)
            {
                var category = CurrentIssue?.Category;
                // An issue without a category cannot be prohibited, so this returns false without
                // queuing anything.
                if (category is null)
                {
                    return false;
                }

                // UploadCategory serves as both the upload and the fallback delegate, so either
                // path queues the category update. ConfigureAwait(false) means the code after the
                // await need not resume on the calling context.
                var newCategory = await SyncOrQueue(
                    category,
                    category => UploadCategory(category),
                    category => UploadCategory(category),
                    nameof(ProhibitCurrentIssueCategory)
                ).ConfigureAwait(false);

                return newCategory != null;
            }

            return false;
        }

        /// <summary>
        /// Queues the category for update and returns it. If queuing throws, IsProhibited is
        /// inverted on the passed object and null is returned, so ProhibitCurrentIssueCategory
        /// reports false.
        /// </summary>
        private async Task<IssueCategory?> UploadCategory(IssueCategory item)
        {
            try
            {
                await AddToQueue(ActionType.Update, StateType.IssueCategory, item);
            }
            catch (Exception)
            {
                item.IsProhibited = !item.IsProhibited;
                return null;
            }


            return item;
        }
    }
}
