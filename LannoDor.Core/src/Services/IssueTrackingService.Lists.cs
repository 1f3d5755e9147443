/*
 * Updates and deletes issue lists (issue types) for the loaded project, whether online or offline.
 * Both methods first check the project role, then pass the item to SyncOrQueue with one callback
 * that uploads and one that queues a sync action, and treat a null result as failure. On success,
 * an update copies the returned title into IssueTypes and publishes a message. A delete clears the
 * type from matching issues, saves them, and removes the list from IssueTypes.
 */
using Diacritics.Extensions;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using System.Collections.Immutable;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{

    public async Task<bool> UpdateIssueList(IssueType issueType)
    {
        // The role check throws before any upload or queueing, so a refused call changes nothing.
        if (!_loadedProject.ProjectRole.CanManageIssueLists())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
        }

        var itemFromDb = await SyncOrQueue(issueType, async (IssueType x) =>
        {
            // The duplicate check runs on both paths, before the upload or the enqueue.
            await ThrowIfDuplicateExists(x);
            return await UploadModifiedIssueType(x, true);
        }, async (IssueType x) =>
        {
            await ThrowIfDuplicateExists(x);
            await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueType, x);
            return x;
        }, nameof(UpdateIssueTypes)).ConfigureAwait(false);
        if (itemFromDb == null)
            return false;

        var issueTypeToUpdate = IssueTypes.FirstOrDefault(ic => ic.Id == issueType.Id);
        if (issueTypeToUpdate != null)
        {
            issueTypeToUpdate.Title = itemFromDb.Title;
        }

        // The message is published even when no matching list is found, and then carries null.
        _messenger.Publish(new IssueListUpdatedMessage(this, issueTypeToUpdate));
        return true;
    }

    public async Task<bool> DeleteIssueList(IssueType issueType)
    {
        if (!_loadedProject.ProjectRole.CanManageIssueLists())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
        }

        // Offline, the queue callback records a Delete action so the removal reaches the server later.
        var itemFromDb = await SyncOrQueue(issueType, x => UploadDeletedIssueType(x, true), async (IssueType x) =>
        {
            await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueType, x);
            return x;
        }, nameof(DeleteIssueList)).ConfigureAwait(false);
        if (itemFromDb == null)
            return false;

        // This lazy query is enumerated only once, by the loop below.
        var affectedItems = Issues.Where(x => x.IssueDetails.IssueType != null && x.IssueDetails.IssueType.Id == issueType.Id);
        List<Issue> issues = new List<Issue>();
        foreach (var affectedItem in affectedItems)
        {
            affectedItem.IssueDetails.IssueType = null;
            issues.Add(affectedItem.IssueDetails.ToIssue());
        }
        // The cleared issues are saved in one batch before the list leaves the in-memory
        // collection.
        var issuesRepository = await _userDb.GetRepository<Issue>();
        await issuesRepository.UpdateAll(issues);

        var listToDelete = IssueTypes.FirstOrDefault(ic => ic.Id == issueType.Id);
        if (listToDelete != null)
        {
            IssueTypes.Remove(listToDelete);
        }
        return true;
    }
}
