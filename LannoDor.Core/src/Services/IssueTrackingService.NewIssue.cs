/*
 * Part of the issue tracking service: it loads an account's pending background issue actions from
 * a stored setting and builds a new issue as the current issue. SyncBackgroundActions fills the
 * per-account action map at most once per user server id. CreateNewIssue checks the project role,
 * fills in defaults, reuses the last chosen type and location, and can attach a document.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Shared;
using Photo = LannoDor.Client.Entities.Photo;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    private async Task SyncBackgroundActions(Account account)
    {
        // Only the first call for an account reads the stored queue; later calls keep the
        // in-memory list, so entries already held are not reloaded.
        if (!_issueActions.ContainsKey(account.UserServerId))
        {
            var repository = await _userDb.GetRepository<Setting>();
            var setting = await repository.Find("Key_Issue_Tracking_Processing_Queue");
            // A missing setting yields an empty list instead of null.
            var queue = setting?.Value.Deserialize<IssueSyncQueue.IssueAction[]>().ToList() ??
                        new List<IssueSyncQueue.IssueAction>();
            _issueActions[account.UserServerId] = new AccountActions { Account = account, Actions = queue };
        }
    }

    public async Task CreateNewIssue(Guid categoryId, Guid? documentId)
    {
        if (!_loadedProject.ProjectRole.CanCreateAnIssue())
            throw new UnauthorizedException();

        var issue = new IssueModel();
        issue.Id = Guid.NewGuid();
        issue.Project = _loadedProject;
        issue.CreatedBy = await GetOrCreateActiveUser();

        // First throws if categoryId matches no loaded category; this happens only after the role
        // check has passed.
        issue.Category = IssueCategories.First(i => i.Id == categoryId);
        issue.Status = IssueStatus.open;
        issue.IssuePriority = DefaultIssuePriority;
        issue.Photos = new List<Client.Entities.Photo>();
        issue.Files = new ObservableList<IssueFile>();
        issue.Comments = new ObservableList<IssueComment>();
        issue.History = new List<IssueHistoryModel>();
        // If a remembered type id no longer matches any loaded type, the type is set to null
        // rather than causing an error.
        issue.IssueType =
            _lastIssueTypeId is not null
                ? IssueTypes.FirstOrDefault(it => it.Id == _lastIssueTypeId)
                : null;
        issue.IssueLocation =
            _lastIssueLocationId is not null
                ? IssueLocations.FirstOrDefault(il => il.Id == _lastIssueLocationId)
                : null;

        issue.FieldValueRelations = new List<IssueCustomFieldValueRelation>();
        issue.IsActive = true;
        // The issue is published before the document lookup, so CurrentIssue is already set even
        // if that lookup throws.
        CurrentIssue = issue;

        // Both null and Guid.Empty mean that no document is attached.
        if (documentId == null || documentId == Guid.Empty) return;

        var document = await _documentService.GetDocument(documentId.Value, null);
        CurrentIssue.Document = document;
    }
}
