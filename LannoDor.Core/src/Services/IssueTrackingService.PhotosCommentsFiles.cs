/*
 * These methods add or remove an issue's photos, comments and files. Each one first checks whether
 * the issue is Unsuspecting. If it is, the change is made only on a local copy or on CurrentIssue.
 * Otherwise the change is wrapped in an IssueSyncQueue context and passed to SyncOrQueue or
 * SyncOrQueueWithChildren with two callbacks: one uploads the change, and the other adds it to the
 * sync queue with AddToQueue and returns the issue as it should look locally. The resulting issue
 * or comment is then published through _messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Navigation;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using MvvmCross;
using LannoDor.Core.ViewModels.IssueTracking;
using Diacritics.Extensions;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvvmCross.ViewModels.MvxNotifyPropertyChanged, IIssueTrackingService
{
    public async Task DeletePhotos(IList<Guid> photosToRemove)
    {
        // Ids are read from CurrentIssue before any await, so the queued element points at the
        // issue that was current when the call was made.
        var issueId = CurrentIssue.Id;
        var projectId = CurrentProjectId;
        var issue = CurrentIssue.ToIssue();

        // An issue still Unsuspecting exists only locally, so photos are dropped from the local copy
        // and nothing is sent or queued.
        if (CurrentIssue.Status == IssueStatus.Unsuspecting)
        {
            issue.Photos = issue.Photos.Where(p => !photosToRemove.Contains(p.Id)).ToArray();

            _messenger.Publish(new IssueUpdatedMessage(this, issue));
            return;
        }

        // Each id becomes a SimpleIssuePhoto that carries only PhotoId, so two ids give two
        // entries.
        var issuePhotos = photosToRemove.Select(photoId => new SimpleIssuePhoto
        {
            PhotoId = photoId
        });

        var photoElementToQueue = new IssueSyncQueue.IssuePhotos
        {
            IssueId = issueId,
            ProjectId = projectId,
            Photos = issuePhotos.ToArray()
        };

        // The child items are the photos being removed, marked inactive and wrapped in IssuePhoto
        // together with the issue's project id.
        var result = await SyncOrQueueWithChildren<IssueSyncQueue.IssuePhotos, IssuePhoto, Issue>(photoElementToQueue,
            issue.Photos.Where(p => photosToRemove.Contains(p.Id)).Select(p =>
                {
                    p.IsActive = false;
                    return new IssuePhoto(p, issue.ProjectId);
                })
                .ToArray(),
            x => UploadDeletedPhoto(x, true),
            async _ =>
            {
                await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssuePhoto,
                    photoElementToQueue);

                // The queued path filters the removed photos out of the local issue, so the UI
                // drops them before the server has seen the delete.
                issue.Photos = issue.Photos.Where(p => !photosToRemove.Contains(p.Id)).ToArray();

                return issue;
            },
            nameof(DeletePhotos)
            );

        // Whatever the sync call returned is published, with no null check.
        _messenger.Publish(new IssueUpdatedMessage(this, result));
    }
    
    public async Task AddComment(string comment)
    {
        // The comment is stamped with the current account id and the local time. Its project id
        // comes from CurrentIssue.Project.
        var item = new IssueComment
        {
            Comment = comment,
            CreatedBy = _accountService.Account.Id,
            Date = DateTimeOffset.Now,
            IssueId = CurrentIssue.Id,
            ProjectId = CurrentIssue.Project.Id
        };
        var issue = CurrentIssue.ToIssue();

        // Comments on an Unsuspecting issue are only appended locally. They reach the server later, along
        // with the issue itself.
        if (issue.Status == IssueStatus.Unsuspecting)
        {
            issue.Comments = issue.Comments.Concat(new[] { item }).ToArray();
        }
        else
        {
            // The issue is replaced by SyncOrQueue's result. The queued path appends the comment
            // to the local copy itself.
            issue = await SyncOrQueue(item,
                c => UploadNewComment(c, true),
                async _ =>
                {
                    await AddToQueue(IssueSyncQueue.ActionType.Create, StateType.IssueComment, item);
                    issue.Comments = issue.Comments.Concat(new[] { item }).ToArray();

                    return issue;
                },
                nameof(AddComment)
                );
        }

        // The message carries the issue id and the new comment, not the whole issue.
        _messenger.Publish(new IssueCommentAddedMessage(this, issue.Id, item));
    }

    /// <summary>
    /// This method works on the model it is given, not on CurrentIssue.
    /// </summary>
    public async Task AddFiles(IssueModel issueModel, IssueFile[] files)
    {
        var issue = issueModel.ToIssue();

        if (issue.Status == IssueStatus.Unsuspecting)
        {
            issue.Files = issue.Files.Concat(files).ToArray();
            _messenger.Publish<IssueUpdatedMessage>(new IssueUpdatedMessage(this, issue));
            return;
        }

        var context = new IssueSyncQueue.IssueFilesOperation
        {
            ProjectId = issue.ProjectId,
            IssueId = issue.Id,
            IssueFiles = files
        };

        var result = await SyncOrQueueWithChildren<IssueSyncQueue.IssueFilesOperation, IssueFile, Issue>(
            context,
            files,
            ctx => UploadNewFiles(ctx, true),
            async f =>
            {
                await AddToQueue(IssueSyncQueue.ActionType.Create, StateType.IssueFiles, f);

                // Queued files get UploadedOn cleared, which marks them as not uploaded.
                // RemoveFiles later sends only files that have UploadedOn set.
                f.IssueFiles.Do(file => file.UploadedOn = null);
                issue.Files = issue.Files.Concat(f.IssueFiles).ToArray();

                return issue;
            },
            nameof(AddFiles)
        );

        // Nothing is published when the sync call returns null.
        if (result != null)
        {
            _messenger.Publish<IssueUpdatedMessage>(new IssueUpdatedMessage(this, result));
        }
    }

    public async Task RemoveFiles(IssueFile[] filesToRemove)
    {
        // For an Unsuspecting issue, the files are removed from CurrentIssue directly and no message is
        // published.
        if (CurrentIssue.Status == IssueStatus.Unsuspecting)
        {
            foreach (var fileModel in filesToRemove)
            {
                // This changes CurrentIssue.Files in place.
                CurrentIssue.Files.Remove(fileModel);
            }

            return;
        }

        // Only uploaded files are sent. For example, if three files are given and one is still
        // queued, two are sent. If none are uploaded, the method returns here.
        filesToRemove = filesToRemove.Where(f => f.UploadedOn.HasValue).ToArray();
        if (filesToRemove.Length == 0)
        {
            return;
        }
        
        var context = new IssueSyncQueue.IssueFilesOperation
        {
            ProjectId = CurrentIssue.Project.Id,
            IssueId = CurrentIssue.Id,
            IssueFiles = filesToRemove
        };

        var result = await SyncOrQueueWithChildren<IssueSyncQueue.IssueFilesOperation, IssueFile, Issue>(
            context,
            filesToRemove,
            ctx => UploadDeletedFiles(ctx, true),
            async _ =>
            {
                // The queued path returns null, so the null check below publishes nothing when the
                // delete is only queued.
                await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueFiles, context);
                
                return null;
            },
            nameof(RemoveFiles)
        );
        if (result != null)
        {
            _messenger.Publish(new IssueUpdatedMessage(this, result));
        }
    }
}
