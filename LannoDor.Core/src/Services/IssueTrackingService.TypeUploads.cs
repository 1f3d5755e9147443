/*
 * Pushes local changes to photos and issue types to the server and turns each server status into a
 * local result: the server's payload on success, a local entity with IsActive flipped when the
 * change cannot apply, a refetched copy, an exception, or null when no case matches. The isDirect
 * flag separates an interactive call, where a refused change reaches the caller through
 * UnauthorizedException or DenyIfIsDirect, from queued sync, where local state is quietly brought
 * back in line with the server. Static status and filter arrays and small nested helper types for
 * the partial class sit at the end.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Settings;
using System;
using System.Collections.Immutable;
using System.Net;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Generic;
using MvvmCross.ViewModels;
using LannoDor.Core.Services.IssueSyncQueue;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        /// <summary>
        /// Deletes the batch's photos one at a time, in list order. The result is the issue from
        /// the last response that carried one, so with three photos only the third payload is
        /// returned. It stays null for an empty batch, or when every delete fails with a status not
        /// handled below (such as a server error), because those statuses leave the loop running.
        /// </summary>
        private async Task<Issue> UploadDeletedPhoto(IssueSyncQueue.IssuePhotos photosesToDelete, bool isDirect)
        {
            Issue lastReceivedIssueFromServer = null;
            foreach (var photo in photosesToDelete.Photos)
            {
                var serverResult = await _serviceClient.DeletePhoto(photosesToDelete.ProjectId, photosesToDelete.IssueId, photo.PhotoId);

                if (serverResult.IsSuccessful)
                {
                    lastReceivedIssueFromServer = serverResult.Payload;
                }
                else if (serverResult.StatusCode == System.Net.HttpStatusCode.Forbidden)  // user has no rights
                {
                    // Only queued (non-direct) syncs refresh the issue and return it. A direct
                    // call surfaces the error to the caller instead.
                    if (isDirect == false)
                    {
                        _logger.Debug($"Deleting photo is forbidden, fetch the issue from the server to update locally");
                        // Returning here skips the rest of the batch; the refetched issue stands
                        // in for the whole operation.
                        lastReceivedIssueFromServer = await GetIssueFromServerForQueueSync(photosesToDelete.ProjectId, photosesToDelete.IssueId);
                        return lastReceivedIssueFromServer;
                    }

                    // The loop stops here, so photos after this one in the batch are never sent.
                    throw new UnauthorizedException();
                }
                else if (serverResult.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.Debug($"Deleting photo failed because photo not found, fetch the issue from the server to update list of photos locally");
                    // The GetIssue response is stored in serverResult; both calls carry an Issue
                    // payload.
                    serverResult = await _serviceClient.GetIssue(photosesToDelete.ProjectId, photosesToDelete.IssueId);
                    // A NotFound for the issue itself means the issue is gone on the server, so
                    // the remaining photos are not tried.
                    if (serverResult.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.Debug($"Issue not found, delete it locally");
                        var issueRepo = await _userDb.GetRepository<Issue>();
                        var issue = await issueRepo.Get(photosesToDelete.IssueId);
                        // Only the returned object is marked inactive; nothing is written back to
                        // the repository in this method.
                        issue.IsActive = false;
                        return issue;
                    }
                    else
                    {
                        // Any other GetIssue status has its payload kept, and the loop moves on to
                        // the next photo.
                        lastReceivedIssueFromServer = serverResult.Payload;
                    }
                }
            }
            return lastReceivedIssueFromServer;
        }

        /// <summary>
        /// Creates the type on the server under the locally chosen Id. The result is the server
        /// payload, the local entity when the type already exists or the create is refused in
        /// queued sync, or null for any unhandled status.
        /// </summary>
        private async Task<IssueType> UploadNewIssueType(IssueType issueType, bool isDirect)
        {
            var result = await _serviceClient.CreateIssueType(issueType.ProjectId, issueType.Id, issueType.Title).ConfigureAwait(false);

            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                if (isDirect == false)
                {
                    _logger.Debug($"IssueType creation is forbidden, undo the creation locally and ignore error...");
                    // A refused create in queued sync marks the local type inactive instead of
                    // reporting an error.
                    issueType.IsActive = false;
                    return issueType;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
                }
            }

            if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // The server already holds a type with this Id, so the local entity is returned as
                // if the create had succeeded.
                if (result.ErrorMessage == "issuetype_already_exists")
                {
                    return issueType;
                }
                else if (result.ErrorMessage == "title_must_be_unique")
                {
                    // DenyIfIsDirect receives isDirect and an error key built from _errorKeyFormat
                    // and "IssueType". Execution then renames the title with ChangeDuplicatedName
                    // and retries. Each further clash recurses again, until a title is accepted or
                    // another status ends the chain.
                    DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, nameof(IssueType)));
                    issueType.Title = issueType.Title.ChangeDuplicatedName();
                    return await UploadNewIssueType(issueType, isDirect);
                }
            }

            // Reached by every other status, including a BadRequest with any other error message.
            return null;
        }

        /// <summary>
        /// Sends the new title for an existing type and follows the same conflict handling as
        /// creation. A type missing on the server is marked inactive, and a refused change in
        /// queued sync is replaced by the server's copy.
        /// </summary>
        private async Task<IssueType> UploadModifiedIssueType(IssueType issueType, bool isDirect)
        {
            var result = await _serviceClient.UpdateIssueType(issueType.ProjectId, issueType.Id, issueType.Title).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                if (isDirect == false)
                {
                    _logger.Debug($"IssueType modification is forbidden, fetch from the server and update locally...");
                    return await GetIssueTypeFromServerForQueueSync(issueType);
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
                }
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // The type no longer exists on the server, so the local copy is deactivated.
                issueType.IsActive = false;
                return issueType;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.BadRequest && result.ErrorMessage == "title_must_be_unique")
            {
                DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, nameof(IssueType)));
                issueType.Title = issueType.Title.ChangeDuplicatedName();
                return await UploadModifiedIssueType(issueType, isDirect);
            }
            return null;
        }

        /// <summary>
        /// Success and NotFound both return the local entity unchanged, so a type that is already
        /// gone counts as deleted.
        /// </summary>
        private async Task<IssueType> UploadDeletedIssueType(IssueType issueType, bool isDirect)
        {
            var result = await _serviceClient.DeleteIssueType(issueType.ProjectId, issueType.Id).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return issueType;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return issueType;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                if (isDirect == false)
                {
                    _logger.Debug($"IssueType deletion is forbidden, undelete locally...");
                    // Setting IsActive back to true restores the type locally after a refused
                    // delete in queued sync.
                    issueType.IsActive = true;
                    return issueType;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_list");
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches every issue type of the project and picks the one with a matching Id. A type
        /// missing from the list, or a Forbidden on the list itself, yields the local entity marked
        /// inactive. Any other failure yields null.
        /// </summary>
        private async Task<IssueType> GetIssueTypeFromServerForQueueSync(IssueType type)
        {
            var result = await _serviceClient.GetIssueTypes(type.ProjectId);
            if (result.IsSuccessful)
            {
                var existingType = result.Payload.FirstOrDefault(x => x.Id == type.Id);
                if (existingType == null)
                {
                    type.IsActive = false;
                    return type;
                }
                else
                {
                    return existingType;
                }
            }
            if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                type.IsActive = false;
                return type;
            }
            return null;
        }

                /// <summary>
                /// The statuses preselected in the issue filter.
                /// </summary>
                public static readonly IssueStatus[] DefaultSelectedStatuses = new[] { IssueStatus.Open, IssueStatus.InProgress, IssueStatus.Review };
        public static readonly IssueStatus[] IgnoredStatuses = new[] { IssueStatus.BETWEEN_REFRESHES_LOADING_ITEMS };
        /// <summary>
        /// Every IssueStatus value except those in IgnoredStatuses, so the loading placeholder
        /// status never appears in the full list.
        /// </summary>
        public static readonly IssueStatus[] AllStatuses = Enum.GetValues(typeof(IssueStatus)).Cast<IssueStatus>().Except(IgnoredStatuses).ToArray();
        public static readonly IssueGeneral[] GeneralFilters = Enum.GetValues(typeof(IssueGeneral)).Cast<IssueGeneral>().ToArray();
        public static readonly IssueRecentChange[] RecentChangesFilters = Enum.GetValues(typeof(IssueRecentChange)).Cast<IssueRecentChange>().ToArray();

        /// <summary>
        /// Pairs an account with its list of queued issue actions.
        /// </summary>
        private class AccountActions
        {
            public Account Account { get; set; }
            public IList<IssueSyncQueue.IssueAction> Actions { get; set; }
        }

        private class QueueOperationException : Exception
        {
        }

        private class UnauthorizedException : Exception
        {
            /// <summary>
            /// A parameterless throw carries an empty message, as in the photo-delete path.
            /// </summary>
            public UnauthorizedException() : base("") { }
            public UnauthorizedException(string message) : base(message) { }
        }
    }
}
