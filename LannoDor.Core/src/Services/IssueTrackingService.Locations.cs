/*
 * Updates and deletes issue locations and deletes issue categories for the loaded project, each
 * method first checking the project role and throwing UnauthorizedException when it lacks the
 * right. Every change goes through SyncOrQueue with two delegates: an upload used when syncing
 * directly, and one that adds an entry to the sync queue and returns the item. The in-memory
 * IssueLocations or IssueCategories collection is changed only when SyncOrQueue returns non-null.
 * The delete methods refuse items still referenced by a loaded issue and mark them inactive before
 * syncing.
 */
using System.Reactive.Linq;

using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Issues;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Services;
public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
{
    public async Task<bool> UpdateIssueLocation(IssueLocation issueLocation)
    {
        if (!_loadedProject.ProjectRole.CanManageIssueLocations())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
        }

        // ThrowIfDuplicateExists runs in both delegates, so a duplicate is rejected whether the
        // change is uploaded or queued.
        var r = await SyncOrQueue(issueLocation,
            async item =>
            {
                await ThrowIfDuplicateExists(item);
                return await UploadModifiedIssueLocation(item, true);
            },
            async item =>
            {
                await ThrowIfDuplicateExists(item);
                await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueLocation, item);
                return item;
            }, "UpdateIssueLocation").ConfigureAwait(false);
        if (r != null)
        {
            // Only the title is copied from the result onto the cached location, so the instance
            // held in IssueLocations is updated in place rather than replaced.
            var il = IssueLocations.FirstOrDefault(il => il.Id == issueLocation.Id);
            if (il != null)
            {
                il.Title = r.Title;
            }
            _messenger.Publish(new IssueLocationUpdatedMessage(this, il));
            return true;
        }

        return false;
    }

    public async Task<bool> DeleteIssueLocation(IssueLocation issueLocation)
    {
        if (!_loadedProject.ProjectRole.CanManageIssueLocations())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
        }

        // Only issues in the loaded Issues collection are checked, and issues with no location are
        // skipped.
        if (Issues.Any(x => x.IssueDetails.IssueLocation != null && x.IssueDetails.IssueLocation.Id == issueLocation.Id))
        {
            throw new Exception("location_still_in_use_in_issue");
        }

        // The inactive flag is set before SyncOrQueue, so both the upload and the queued entry
        // carry it; it stays set on the passed object even when false is returned.
        issueLocation.IsActive = false;

        // Offline, the delete is queued and uploaded by the next sync.
        var r = await SyncOrQueue(issueLocation, x => UploadDeletedIssueLocation(x, true),
            async x =>
            {
                await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueLocation, x);
                return x;
            }, "DeleteIssueLocation").ConfigureAwait(false);

        if (r != null)
        {
            var il = IssueLocations.FirstOrDefault(il => il.Id == issueLocation.Id);
            if (il != null)
            {
                // Removal happens only after a non-null result, so a failed sync leaves the
                // location listed locally.
                IssueLocations.Remove(il);
            }
            return true;
        }

        return false;
    }

    public async Task<bool> DeleteIssueCategory(IssueCategory category)
    {
        if (!_loadedProject.ProjectRole.CanManageIssueCategories())
        {
            throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");
        }

        // Every loaded issue is checked for this category.
        if (Issues.Any(ic => ic.IssueDetails.Category?.Id == category.Id))
        {
            throw new Exception("category_still_in_use_in_active_issue");
        }

        // Set before syncing so the deleted state travels with the upload or queue entry.
        category.IsActive = false;

        var r = await SyncOrQueue(category, x => UploadDeletedIssueCategory(x, true),
            async item =>
            {
                await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueCategory, item);
                return item;
            }, "DeleteIssueCategory").ConfigureAwait(false);
        if (r != null)
        {
            var ic = IssueCategories.FirstOrDefault(ic => ic.Id == category.Id);
            if (ic != null)
            {
                IssueCategories.Remove(ic);
            }
            return true;
        }

        return false;
    }
}
