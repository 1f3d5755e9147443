/*
 * Creates, updates and deletes issue lists (types), locations, custom values, custom field
 * relations, task sets and photos, either uploading them at once or queueing them for a later
 * sync. Each operation runs inside WrapWithErrorHandling. Most of them first check the loaded
 * project's role and throw UnauthorizedException when it is missing. They then hand SyncOrQueue an
 * online delegate that uploads and an offline delegate that calls AddToQueue, and treat a null
 * result as failure by returning false. On success they update the cached, title-sorted lists or
 * the issue and publish a messenger message. Issues still in New status are changed in memory
 * only, with no upload or queueing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Messages.Issues;
using LannoDor.Core.Services.IssueSyncQueue;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database.Extensions;
using LannoDor.Logging;
using Diacritics;
using LannoDor.Database;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService {
    /// <summary>
    /// The property is named as on Issue (TypeId, LocationId, PriorityId, DueDate, ...);
    /// UploadModifiedProperty sets it, uploads or queues it and publishes the updated issue.
    /// </summary>
    public Task<bool> UpdateCurrentIssue(string property, object? value, object? oldValue) =>
	    WrapWithErrorHandling(() => UploadModifiedProperty(property, value, oldValue));

    /// <summary>
    /// Solved marks solved only the tasks assigned to the signed-in account, and moves the issue
    /// itself to Solved only when it is Open, also clearing its flag. For example, a Closed issue
    /// asked to become Solved keeps Closed while the user's tasks change. Closed closes every task
    /// and the issue.
    /// </summary>
    private void UpdateIssueStatus(Issue issue, IssueStatus status) {
	    switch (status) {
		    case IssueStatus.Solved:
			    // The null-conditional call skips an issue whose Tasks is null instead of
			    // throwing.
			    issue.Tasks?.Where(t => t.AssigneeId == _accountService.Account.Id).Do(t => t.Status = IssueStatus.Solved);
			    
			    if (issue.Status == IssueStatus.Open) {
				    issue.Status = IssueStatus.Solved;
				    issue.Flag = IssueFlag.None;
			    }
			    break;

		    case IssueStatus.Closed:
			    issue.Tasks?.Do(t => t.Status = IssueStatus.Closed);
			    issue.Status = IssueStatus.Closed;
			    break;

		    default:
			    throw new NotSupportedException("Use appropriate method for other status assignment.");
	    }
    }
    
    public Task<bool> CreateIssueCustomValue(IssueCustomValue issueCustomValue) => WrapWithErrorHandling(async () => {
	    // The role check runs before any duplicate check, upload or queueing, so an unauthorized
	    // call leaves nothing queued.
	    if (_loadedProject.ProjectRole.CanManageIssueCustomValues() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
	    }

	    var result = await SyncOrQueue(
		    issueCustomValue,
		    async item => {
			    // The duplicate check runs in both the online and the offline delegate, so a
			    // queued creation is rejected by the same rule as an immediate upload.
			    await ThrowIfDuplicateExists(item);
			    return await UploadNewIssueCustomValue(item, true);
		    },
		    async item => {
			    await ThrowIfDuplicateExists(item);
			    
			    await AddToQueue(ActionType.Create, StateType.IssueCustomField, item);
			    return item;
		    },
		    nameof(CreateIssueCustomValue)).ConfigureAwait(false);

	    // A null result from SyncOrQueue means neither the upload nor the queueing produced a
	    // value, so the local list and subscribers are left untouched.
	    if (result == null) {
		    return false;
	    }

	    // Inserting by Title keeps IssueCustomValues in title order without re-sorting the whole
	    // list.
	    IssueCustomValues.InsertSorted(result, i => i.Title, false);
	    _messenger.Publish(new IssueCustomValueAddedMessage(this, result));
	    return true;
    });
    
    public Task<bool> CreateIssueCustomFieldValueRelation(Issue issue, IssueCustomFieldValueRelation fieldValueRelation) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueCustomRelations() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_relation");
	    }

	    Issue result;
	    // A New issue has not been sent yet, so the relation is appended to it in memory and goes
	    // out with the issue itself.
	    if (issue.Status == IssueStatus.New) {
		    issue.FieldValueRelations = issue.FieldValueRelations.Safe().Concat(new[] { fieldValueRelation }).ToArray();
		    result = issue;
	    } else {
		    result = await SyncOrQueue(
			    issue,
			    async item => {
				    // Online, the relation returned by the upload is appended rather than the one
				    // passed in, so the issue holds the server's version.
				    var relation = await UploadNewIssueCustomFieldValueRelation(issue.ProjectId, fieldValueRelation, true);
				    item.FieldValueRelations = item.FieldValueRelations.Safe().Concat(new[] { relation }).ToArray();
				    return item;
			    },
			    async item => {
				    await AddToQueue(ActionType.Create, StateType.IssueCustomFieldValueRelation, fieldValueRelation);
				    
				    // Optimistically add it so that users do not have to reload the app to see the change offline
				    item.FieldValueRelations = item.FieldValueRelations.Safe().Concat(new[] { fieldValueRelation }).ToArray();
				    return item;
			    },
			    nameof(CreateIssueCustomFieldValueRelation)).ConfigureAwait(false);

		    if (result == null) {
			    return false;
		    }
	    }
	    
	    _messenger.Publish(new IssueUpdatedMessage(this, result));
	    return true;
    });

    public Task<bool> UpdateIssueCustomFieldValueRelation(Issue issue, IssueCustomFieldValueRelation fieldValueRelation) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueCustomRelations() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_relation");
	    }

	    Issue result;
	    // A new issue already holds the relation, so it is replaced there, not added again.
	    if (issue.Status == IssueStatus.New) {
		    // The relation is matched by Id; if no entry has that Id, the array is rebuilt
		    // unchanged and nothing is added.
		    issue.FieldValueRelations = issue.FieldValueRelations.Safe().Select(r => r.Id == fieldValueRelation.Id ? fieldValueRelation : r).ToArray();
		    result = issue;
	    } else {
		    result = await SyncOrQueue(
			    issue,
			    async item => await UploadModifiedIssueCustomFieldValueRelation(issue.ProjectId, fieldValueRelation, true),
			    async item => {
				    // Offline, the issue is returned as it is; its relation array is not patched
				    // locally, unlike in the create path.
				    await AddToQueue(ActionType.Update, StateType.IssueCustomFieldValueRelation, fieldValueRelation);
				    return item;
			    },
			    nameof(UpdateIssueCustomFieldValueRelation)).ConfigureAwait(false);

		    if (result == null) {
			    return false;
		    }
	    }
	    
	    _messenger.Publish(new IssueUpdatedMessage(this, result));
	    return true;
    });

    private async Task ThrowIfDuplicateExists(IssueCustomValue customValue) {
	    // A duplicate is another active value of the same field and project with exactly the same
	    // Title; excluding the same Id keeps an item from matching itself.
	    await ThrowIfDuplicateExists<IssueCustomValue>(l => l.Id != customValue.Id && l.FieldId == customValue.FieldId && l.ProjectId == customValue.ProjectId && l.Title == customValue.Title && l.IsActive);
    }

    public Task<bool> CreateIssueLocation(IssueLocation issueLocation) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueLocations() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
	    }

	    var result = await SyncOrQueue(
		    issueLocation,
		    async item => {
			    await ThrowIfDuplicateExists(item);
			    return await UploadNewIssueLocation(item, true);
		    },
		    async item => {
			    await ThrowIfDuplicateExists(item);
			    
			    await AddToQueue(ActionType.Create, StateType.IssueLocation, item);
			    return item;
		    },
		    nameof(CreateIssueLocation)).ConfigureAwait(false);

	    if (result == null) {
		    return false;
	    }

	    IssueLocations.InsertSorted(result, i => i.Title, false);
	    _messenger.Publish(new IssueLocationAddedMessage(this, result));
	    return true;
    });

    private async Task ThrowIfDuplicateExists(IssueLocation location) {
	    // Locations count as duplicates on an exact Title match among the active locations of the
	    // same project, ignoring the item's own Id.
	    await ThrowIfDuplicateExists<IssueLocation>(l => l.Id != location.Id && l.Title == location.Title && l.ProjectId == location.ProjectId && l.IsActive);
    }

    /// <summary>
    /// Applies the tasks to CurrentIssue; the overload below returns false if it is null.
    /// </summary>
    public Task<bool> UpdateIssueTasks(IssueTask[] tasks) => UpdateIssueTasks(CurrentIssue!, tasks);
    
    public Task<bool> UpdateIssueTasks(IssueModel issueModel, IssueTask[] tasks) => WrapWithErrorHandling(async () => {
	    if (issueModel == null) {
		    return false;
	    }
	    // The changes are made on the Issue built from the model, and that Issue is what gets
	    // synced and published.
	    var issue = issueModel.ToIssue();
	    Issue result;
	    if (issue.Status == IssueStatus.New) {
		    issue.Tasks = tasks;
		    result = issue;
	    } else {
		    // The tasks go to SyncOrQueueWithChildren along with the issue. Online, the whole task
		    // array is uploaded for the issue's project and Id.
		    result = await SyncOrQueueWithChildren(
			    issue,
			    tasks,
			    item => UploadIssueTasks(item.ProjectId, item.Id, tasks, true),
			    async item => {
				    await AddToQueue(ActionType.Update, StateType.IssueTasks, new IssueTasksUpdateOperation { ProjectId = item.ProjectId, IssueId = item.Id, IssueTasks = tasks });
				    
				    item.Tasks = tasks;
				    // Offline, the issue's status is derived locally: a Solved issue whose tasks
				    // are all Open again goes back to Open. All returns true for an empty array,
				    // so a Solved issue given no tasks is also reopened.
				    if (item.Status == IssueStatus.Solved && item.Tasks.Safe().All(t => t.Status == IssueStatus.Open)) {
					    item.Status = IssueStatus.Open;
				    }
				    return item;
			    }, 
			    nameof(UpdateIssueTasks));

		    if (result == null) {
			    return false;
		    }
	    }
	    
	    _messenger.Publish(new IssueUpdatedMessage(this, result));
	    return true;
    });

    public Task<bool> CreateIssueType(IssueType issueType) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueLists() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
	    }

	    var result = await SyncOrQueue(
		    issueType,
		    async item => {
			    await ThrowIfDuplicateExists(item);
			    return await UploadNewIssueType(item, true);
		    },
		    async item => {
			    await ThrowIfDuplicateExists(item);
			    
			    await AddToQueue(ActionType.Create, StateType.IssueType, item);
			    return item;
		    },
		    nameof(CreateIssueType)).ConfigureAwait(false);

	    if (result == null) {
		    return false;
	    }

	    IssueTypes.InsertSorted(result, i => i.Title, false);
	    _messenger.Publish(new IssueListAddedMessage(this, result));
	    return true;
    });
    
    public Task<bool> UpdateIssueTypes(IssueType issueType) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueLists() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
	    }

	    var result = await SyncOrQueue(
		    issueType,
		    issueType => UploadModifiedIssueType(issueType, true),
		    async issueType => {
			    await AddToQueue(ActionType.Update, StateType.IssueType, issueType);
			    return issueType;
		    },
		    nameof(UpdateIssueTypes));

	    if (result == null) {
		    return false;
	    }

	    // Insert at appropriate index, because the name is updatable too
	    var index = IssueTypes.FindIndex(o => o.Id == result.Id);
	    IssueTypes.Remove(result);
	    // Reinserting by Title places a renamed list at its new sorted position.
	    IssueTypes.InsertSorted(result, l => l.Title, false);
	    _messenger.Publish(new IssueListUpdatedMessage(this, result, index));
	    return true;
    });
    
    public Task<bool> DeleteIssueType(IssueType issueType) => WrapWithErrorHandling(async () => {
	    if (_loadedProject.ProjectRole.CanManageIssueLists() == false) {
		    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
	    }

	    var result = await SyncOrQueue(
		    issueType,
		    type => UploadDeletedIssueType(type, true),
		    async type => {
			    await AddToQueue(ActionType.Delete, StateType.IssueType, type);
			    return type;
		    },
		    nameof(UpdateIssueTypes));

	    if (result == null) {
		    return false;
	    }

	    // The position is captured before removal so subscribers can drop the entry at that index.
	    var index = IssueTypes.FindIndex(o => o.Id == result.Id);
	    IssueTypes.Remove(issueType);
	    _messenger.Publish(new IssueListRemovedMessage(this, issueType, index));
	    return true;
    });

    private async Task ThrowIfDuplicateExists(IssueType type) {
	    await ThrowIfDuplicateExists<IssueType>(t => t.Id != type.Id && t.Title == type.Title && t.ProjectId == type.ProjectId && t.IsActive);
    }

    public async Task AddPhotos(IList<Photo> photos) => await WrapWithErrorHandling(async () => {
	    // Photos are added to the current issue before syncing, so they show locally whether they
	    // are uploaded or queued.
	    CurrentIssue!.Photos.AddRange(photos);
	    
	    // Offline, AddImagesToQueue queues the photos and returns the current issue as the result.
	    await SyncOrQueue(CurrentIssue.ToIssue(),
		    issueModel => UploadNewPhoto(ToIssuePhotos(issueModel.ProjectId, issueModel.Id, photos), true),
		    issueModel => AddImagesToQueue(issueModel.ProjectId, photos),
		    $"UpdateCurrentIssue of type {typeof(IssueModel).FullName} and property {nameof(IssueModel.Photos)}");
    });

	public async Task ModifyPhotoDescription(Guid photoId, string description) => await WrapWithErrorHandling(async () => {
		// First throws if the current issue has no photo with this Id.
		var photo = CurrentIssue!.Photos.First(p => p.Id == photoId);
		photo.Description = description;
	    
	    // Online and offline both send a single-photo IssuePhotos built from the current issue's
	    // project and Id.
	    await SyncOrQueue(photo,
		    photo => UploadPhotoDescription(ToIssuePhotos(CurrentIssue.Project.Id, CurrentIssue.Id, new[] { photo }), true),
		    async photo => {
			    await AddToQueue(ActionType.Update, StateType.IssuePhoto, ToIssuePhotos(CurrentIssue.Project.Id, CurrentIssue.Id, new[] { photo }));
			    return CurrentIssue.ToIssue();
		    },
		    $"AddPhotos to {typeof(IssueModel).FullName}, value {description}");
    });

	/// <summary>
	/// Queues the upload of photos added to the current issue; the next sync sends them.
	/// </summary>
	private async Task<Issue?> AddImagesToQueue(Guid projectId, IList<Photo> photos) {
		// CurrentIssue's Id is read at queueing time, so the queued photos belong to whichever
		// issue is current when this runs.
		await AddToQueue(ActionType.Create, StateType.IssuePhoto, ToIssuePhotos(projectId, CurrentIssue!.Id, photos));
		return CurrentIssue.ToIssue();
	}

	/// <summary>
	/// Each Photo becomes a SimpleIssuePhoto carrying its Id, Description and TakenOn as Timestamp,
	/// all wrapped with the project and issue Ids.
	/// </summary>
	private static IssuePhotos ToIssuePhotos(Guid projectId, Guid issueId, IEnumerable<Photo> photos) => new() {
		ProjectId = projectId,
		IssueId = issueId,
		Photos = photos.Select(p => new SimpleIssuePhoto { PhotoId = p.Id, Description = p.Description, Timestamp = p.TakenOn }).ToArray()
	};
}
