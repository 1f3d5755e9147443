using System.Reactive.Linq;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Database;
using LannoDor.Converters;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    /// <summary>
    /// Modifies and persists the name of an issue type
    /// </summary>
    /// <param name="issueTypeId">A <see cref="Guid"/> representing the issue type id</param>
    /// <param name="name">A <see cref="String"/> to set as the name</param>
    /// <returns>The modified <see cref="IssueType"/></returns>
    public async Task<IssueType> ModifyIssueTypeName(Guid issueTypeId, string name)
    {
        // First throws if the id is not in the loaded project's list, so callers must pass a type
        // that belongs to the loaded project.
        var issueType = _loadedProject.IssueTypes.First(i => i.Id == issueTypeId);
        issueType.Title = name;

        // The returned instance replaces the cached one, so callers get the synced or queued
        // result rather than the locally edited object.
        issueType = (await SyncOrQueue(issueType, x => UploadModifiedIssueType(x, true), async x =>
        {
            await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueType, x);
            return x;
        }, "ModifyIssueTypeName"))!;
        
        RaisePropertyChanged(nameof(IssueTypes));

        return issueType;
    }
    
    /// <summary>
    /// Delete an IssueType from the loaded project by its id
    /// </summary>
    /// <param name="issueTypeId">The issue type's unique identifier</param>
    /// <returns>True when the issue type was deleted or queued for deletion</returns>
    public async Task<bool> DeleteIssueType(Guid issueTypeId)
    {
        var project = _loadedProject;
        
        // The role check runs before any state changes, so a refused call leaves the issue type
        // active.
        if (!project.ProjectRole.CanManageIssueLists())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
        }
        
        var issueType = _loadedProject.IssueTypes.First(i => i.Id == issueTypeId);
        issueType.IsActive = false;

        var queued = await SyncOrQueue(issueType, item => UploadDeletedIssueType(item, true), (async (item) =>
        {
            await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueType, item);
            return item;
        }), "DeleteIssueType").ConfigureAwait(false);

        // A null result means the delete was neither synced nor queued, so issues and the type
        // list are left as they are.
        if (queued == null)
        {
            return false;
        }

        // This query is lazy and runs once, inside the loop below.
        var issues = Issues.Where(i => i.IssueDetails.IssueType?.Id == issueTypeId);
        var list = new List<Issue>();
        foreach (var issue in issues)
        {
            issue.IssueDetails.IssueType = null;
            // Only issues that used this type are converted and written to the local database.
            list.Add(issue.IssueDetails.ToIssue());
        }

        var issueRepo = await _userDb.GetRepository<Issue>();
        await issueRepo.UpdateAll(list);

        // Removal from the list happens only after the issues are saved; an id already absent is
        // ignored.
        var removedType = IssueTypes.FirstOrDefault(i => i.Id == issueTypeId);
        if (removedType != null) IssueTypes.Remove(removedType);
        
        return true;
    }
}
