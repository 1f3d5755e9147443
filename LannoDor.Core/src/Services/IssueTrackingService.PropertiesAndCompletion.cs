/*
 * Sends edits to the current issue, its completion, and issue-category edits through SyncOrQueue.
 * SyncOrQueue gets an upload delegate, a delegate that queues the change and applies it to the
 * local copy, and an operation name. Each method returns false when the resulting item is null.
 * Otherwise it publishes an update message through the messenger and returns true. The first two
 * methods work on CurrentIssue converted with ToIssue. The category method first checks the loaded
 * project's role and then updates the cached IssueCategories entry.
 */
#define RADLPERFNOTIFY
using System;
using System.Linq;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using IdentityModel.Client;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LannoDor.Client;
using LannoDor.Client.Entities;

using LannoDor.Database;

using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using LannoDor.Core.Interfaces;

using LannoDor.Logging;



using LannoDor.Core.Messages;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Services
{
	public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
	{
        #region API
        /// <summary>
        /// Property must name a public settable property of Issue, because the unsynced and queued
        /// paths set it by reflection. Value must match that property's type, or SetValue throws.
        /// </summary>
        public async Task<bool> UploadModifiedProperty(string property, object value, object oldValue = null)
        {
            if (CurrentIssue == null)
                return false;


            var issue = CurrentIssue.ToIssue();

            // Remembers the last chosen type and location. The (Guid?) cast throws unless value is
            // a Guid or null.
            if (property == "TypeId")
                _lastIssueTypeId = (Guid?)value;

            if (property == "LocationId")
                _lastIssueLocationId = (Guid?)value;

            Issue updatedIssue;

            // An issue still Unsuspecting (StartNewIssueCreation) has never been uploaded, so the
            // new value is only set locally and nothing is queued or sent; the create carries it.
            if (issue.Status == IssueStatus.Unsuspecting) // not exists online
            {
                issue.GetType().GetProperty(property).SetValue(issue, value);  // set the new value

                updatedIssue = issue;
            }
            else
            {

                // The online delegate sends both new and old values to UploadModifiedIssue. The
                // queued delegate records the same triple as an IssueUpdateOperation.
                updatedIssue = await SyncOrQueue(issue,

                    item => UploadModifiedIssue(item, item.ProjectId, item.Id, property, value, oldValue, true),

                    async item =>
                    {
                        await QueueUpdateIssue(new IssueSyncQueue.IssueUpdateOperation
                        {
                            IssueId = item.Id,
                            ProjectId = item.ProjectId,

                            Property = property,
                            Value = value,
                            OldValue = oldValue
                        });


                        // Status is routed through UpdateIssueStatus instead of being set directly
                        // by reflection.
                        if (property == "Status")
                        {
                            UpdateIssueStatus(issue, (IssueStatus)value);
                        }
                        else
                        {
                            item.GetType().GetProperty(property).SetValue(item, value);
                        }

                        return item;
                    },

                    "UpdateCurrentIssue");
            }
              
            if (updatedIssue == null)
                return false;

            _messenger.Publish(new IssueUpdatedMessage(this, updatedIssue));

            return true;
        }

        /// <summary>
        /// There is no null check here, unlike UploadModifiedProperty, so CurrentIssue must be set
        /// before calling.
        /// </summary>
        public async Task<bool> CompleteIssue(IssueCompletionInfo completionInfo)
        {
            var completedIssue = await SyncOrQueue(CurrentIssue.ToIssue(),

                issue => UploadComplete(issue, completionInfo, true),

                async issue =>
                {
                    // The queued entry keeps the action, the comment and the photo ids together,
                    // so all of them can be sent as one status action later.
                    await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment, new IssueSyncQueue.IssueStatusActionWithInfo
                    {
                        Action = IssueStatusAction.Complete,
                        Issue = issue,
                        Comment = completionInfo.Comment,
                        PhotoIds = completionInfo.PhotoIds
                    });

                    // Locally, only tasks assigned to the signed-in account are marked completed.
                    issue.Tasks.Safe()
                        .Where(t => t.AssigneeId == _accountService.Account.Id)
                        .Do(t => t.Status = IssueStatus.Completed);

                    // The issue itself becomes Completed only when every task is. For example,
                    // with 2 of 3 tasks done the status stays unchanged. If Safe yields no tasks,
                    // All returns true.
                    if (issue.Tasks.Safe().All(t => t.Status == IssueStatus.Completed))
                        issue.Status = IssueStatus.Completed;

                    var solutionComment = new IssueComment
                    {
                        Comment = completionInfo.Comment,
                        CreatedBy = _accountService.Account.Id,
                        Date = DateTimeOffset.Now,
                        IssueId = CurrentIssue.Id,
                        ProjectId = CurrentIssue.Project.Id,
                        IsSolution = true
                    };

                    // Builds a new array with the solution comment appended. Concat requires
                    // issue.Comments to be non-null.
                    issue.Comments = issue.Comments.Concat(new[] { solutionComment }).ToArray();

                    // Ids with no matching entry in issue.Photos are skipped. PhotoIds itself must
                    // be non-null.
                    foreach (var photoId in completionInfo.PhotoIds)
                    {
                        var photo = issue.Photos.FirstOrDefault(x => x.Id == photoId);

                        if (photo != null)
                            photo.IsSolution = true;
                    }

                    return issue;
                },

                "CompleteIssue");

            if (completedIssue == null)
                return false;

            _messenger.Publish(new IssueUpdatedMessage(this, completedIssue));

            return true;
        }
        #endregion

        /// <summary>
        /// Method for updating an IssueCategory.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public async Task<bool> UpdateIssueCategory(IssueCategory category)
        {
            // The role check throws before anything is uploaded or queued.
            if (!ProjectRoleExtensions.CanManageIssueCategories(_loadedProject.ProjectRole))
                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");

            var item = await SyncOrQueue(category,

                async item =>
                {
                    // The duplicate check runs on both paths, so an offline edit is rejected the
                    // same way as an online one.
                    await ThrowIfDuplicateExists(item);

                    return await UploadModifiedIssueCategory(item, true);
                }, 

                async item =>
                {
                    await ThrowIfDuplicateExists(item);

                    await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueCategory, item);

                    return item;
                },

                "UpdateIssueCategory").ConfigureAwait(false);

            if (item == null)
                return false;

            // Updates the cached entry in place, copying only Acronym and Title from the returned
            // item.
            var originalItem = IssueCategories.FirstOrDefault(x => x.Id == category.Id);

            if (originalItem != null)
            {
                originalItem.Acronym = item.Acronym;
                originalItem.Title = item.Title;
            }

            _messenger.Publish(new IssueCategoryUpdatedMessage(this, originalItem));

            return true;
        }
    }
}
