/*
 * Deactivates or updates custom field values of the loaded project after checking that the project
 * role may manage them. Each operation hands SyncOrQueue an upload delegate and a fallback that
 * adds a sync queue entry. A null result makes the method return false before any local state
 * changes. On success the in-memory IssueCustomValues list is adjusted, and deletion also strips
 * the value's relations from loaded issues and saves them to the user database.
 */
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Issues;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Settings;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        public async Task<bool> DeleteIssueCustomValue(IssueCustomValue issueCustomValue)
        {
            if (!_loadedProject.ProjectRole.CanManageIssueCustomValues())
            {
                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
            }

            // Set before syncing, so both the upload and the queued delete carry the inactive
            // flag; the caller's object stays inactive even when false is returned.
            issueCustomValue.IsActive = false;

            var response = await SyncOrQueue<IssueCustomValue, IssueCustomValue>(
                    issueCustomValue,
                    x => UploadDeletedIssueCustomValue(x, true),
                    async item =>
                    {
                        await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueCustomField, item);
                        return item;
                    },
                    "DeleteIssueCustomValue")
                .ConfigureAwait(false);

            if (response == null)
            {
                return false;
            }

            // The null check skips issues that have no relations list.
            var issuesWithCustomValue = Issues.Where(i => i.IssueDetails.FieldValueRelations != null
                && i.IssueDetails.FieldValueRelations.Any(r => r.ValueId == issueCustomValue.Id));

            var issues = new List<Issue>();
            foreach (var i in issuesWithCustomValue)
            {
                // Only the first matching relation per issue is removed; converted issues are
                // collected so one UpdateAll call saves them all.
                i.IssueDetails.FieldValueRelations.Remove(i.IssueDetails.FieldValueRelations.FirstOrDefault(r => r.ValueId == issueCustomValue.Id));
                issues.Add(i.IssueDetails.ToIssue());
            }

            var repository = await _userDb.GetRepository<Issue>();
            await repository.UpdateAll(issues);

            // An id with no entry in the list is ignored.
            var category = IssueCustomValues.FirstOrDefault(c => c.Id == issueCustomValue.Id);
            if (category != null)
            {
                IssueCustomValues.Remove(category);
            }

            return true;
        }

        public async Task<bool> UpdateIssueCustomValue(IssueCustomValue issueCustomValue)
        {
            if (!_loadedProject.ProjectRole.CanManageIssueCustomValues())
            {
                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
            }

            var response = await SyncOrQueue<IssueCustomValue, IssueCustomValue>(
                    issueCustomValue,
                    async item =>
                    {
                        // The duplicate check runs in both paths, so a clashing value is rejected
                        // whether it uploads or queues.
                        await ThrowIfDuplicateExists(item);
                        return await UploadModifiedIssueCustomValue(item, true);
                    },
                    async item =>
                    {
                        await ThrowIfDuplicateExists(item);
                        await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueCustomField, item);
                        return item;
                    },
                    "UpdateIssueCustomValue")
                .ConfigureAwait(false);

            if (response == null)
            {
                return false;
            }

            var category = IssueCustomValues.FirstOrDefault(m => m.Id == issueCustomValue.Id);
            if (category != null)
            {
                // Only the title is copied back from the response.
                category.Title = response.Title;
            }

            // Published even when no entry matched, in which case the message carries null.
            _messenger.Publish(new IssueCustomValueUpdatedMessage(this, category));
            return true;
        }
    }
}
