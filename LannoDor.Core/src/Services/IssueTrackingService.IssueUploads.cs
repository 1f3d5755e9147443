/*
 * Pushes locally queued issue changes to the server through _serviceClient and turns each server
 * response into a local outcome. The changes covered are issue creation, state changes,
 * single-property edits, deletion, task assignments, photos and issue locations. Each method takes
 * an isDirect flag. When it is true, rejected requests mostly surface as exceptions or, for task
 * assignments, as an alert. When it is false (queue sync), the rejected change is undone locally
 * by marking the entity inactive, restoring an old value, or replacing it with a fresh server
 * copy. Several methods retry by calling themselves after changing the rejected field, and several
 * return null when no handled case matches.
 */
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        #region Queue Sync Up

        /// <summary>
        /// Creates the issue on the server and returns the server's copy on success. In queue sync,
        /// a BadRequest with a known error code changes the offending field and calls this method
        /// again, so one issue can take several rounds. For example, if the list is missing and
        /// then the priority is missing, the first round clears TypeId, the second sets the default
        /// PriorityId, and the third may succeed.
        /// </summary>
        private async Task<Issue> UploadNewIssue(Issue issue, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.CreateIssue(issue).ConfigureAwait(false);

            if (result.IsSuccessful)
                return result.Payload;

            // Checked before the status-code branches. An unavailable service therefore throws in
            // both modes instead of being repaired or discarded.
            if (result.IsServiceUnavailable)
                throw new HttpRequestException("Service Unavailable");

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                // In queue sync a forbidden creation is not retried; the issue comes back marked
                // inactive so the local copy is dropped instead of being resent.
                if (!isDirect)
                {
                    _logger.Debug("Issue creation is not allowed, delete it locally...");
                    issue.IsActive = false;
                    return issue;
                }
                throw new UnauthorizedException();
            }

            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // Direct calls do not attempt any repair; the server's error code becomes the
                // exception message.
                if (isDirect)
                {
                    throw new Exception(result.ErrorMessage);
                }

                _logger.Debug($"Issue creation failed because of '{result.ErrorMessage}'");

                // A missing category is not stripped like the other references; the whole issue is
                // returned inactive instead.
                if (result.ErrorMessage == "issue_category_not_found")
                {
                    _logger.Debug("Delete the issue in this case... should happen very very very rarely, otherwise check comment for improvement");
                    issue.IsActive = false;
                    return issue;
                }

                if (result.ErrorMessage == "issue_list_not_found")
                {
                    _logger.Debug("Try again by removing the typeId");
                    issue.TypeId = null;
                    // The retry keeps isDirect, which is false on this path, so a second
                    // BadRequest goes through the same repair branches.
                    return await UploadNewIssue(issue, isDirect);
                }

                if (result.ErrorMessage == "issue_priority_not_found")
                {
                    _logger.Debug($"Try again by using Default PriorityId");
                    issue.PriorityId = DefaultIssuePriority.Id;
                    // The priority is replaced by the default one rather than cleared.
                    return await UploadNewIssue(issue, isDirect);
                }

                if (result.ErrorMessage == "assignee_not_found" || result.ErrorMessage == "cannot_assign_a_reviewer" || result.ErrorMessage == "cannot_assign_someone_else")
                {
                    _logger.Debug("Try again by removing the assigneeId");
                    // remove the assignee!!
                    issue.Tasks = null;
                    return await UploadNewIssue(issue, isDirect);
                }

                // It's possible that the document is deleted in the meantime, so try removing that one and upload the issue again
                if (result.ErrorMessage == "document_not_found")
                {
                    _logger.Debug("Try again by removing the documentId");
                    issue.DocumentId = null;
                    return await UploadNewIssue(issue, isDirect);
                }

                // It's possible that the location is deleted in the mean time, so try removing that one and upload the issue again
                if (result.ErrorMessage == "issue_location_not_found")
                {
                    _logger.Debug("Try again by removing the locationId");
                    issue.LocationId = null;
                    return await UploadNewIssue(issue, isDirect);
                }

                // We tried to put the issue twice since we received a duplicate issue Id. Let's query the DB for the existing issue
                if (result.ErrorMessage == "issue_exists_already")
                {
                    _logger.Debug($"Issue was already saved let's query the DB for the existing issue");
                    // The existing server issue replaces the result, and its payload is returned
                    // as the outcome of the creation.
                    result = await _serviceClient.GetIssue(issue.ProjectId, issue.Id);
                    return result.Payload;
                }
            }

            // Bad requests with an unmatched error code fall through to here, as do all other
            // statuses.
            if (result.Exception is HttpRequestException)
            {
                // A network exception captured by the client is rethrown as is; other failures are
                // wrapped with the status code and reason phrase, for example "InternalServerError
                // Internal Server Error".
                throw result.Exception;
            }

            throw new HttpRequestException($"{result.StatusCode} {result.Response?.ReasonPhrase}");
        }

        private async Task<Issue> UploadComplete(Issue currentIssue, IssueCompletionInfo completionInfo, bool isDirect)
        {
            // Only issue photos whose Id appears in completionInfo.PhotoIds are sent, converted to
            // SimpleIssuePhoto with TakenOn as Timestamp. For example, photos A, B and C with
            // PhotoIds [B] produce one entry, for B.
            var simplePhotos = currentIssue.Photos.Safe()
                                                  .Where(x => completionInfo.PhotoIds.Safe().Contains(x.Id))
                                                  .Select(x => new SimpleIssuePhoto
                                                  {
                                                      PhotoId = x.Id,
                                                      Description = x.Description,
                                                      Timestamp = x.TakenOn
                                                  })
                                                  .ToList();

            ServerResult<Issue> result = await _serviceClient.Complete(currentIssue.ProjectId, currentIssue.Id, completionInfo.Comment, simplePhotos);

            // All six state-change uploads share this handler, so they react to errors
            // identically.
            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }

        private async Task<Issue> UploadRetract(Issue currentIssue, string reason, bool isDirect)
        {
            // Retract, Reject, Close, Reopen and SendBack differ only in the client call; each
            // sends the reason text with the project and issue ids.
            ServerResult<Issue> result = await _serviceClient.Retract(currentIssue.ProjectId, currentIssue.Id, reason);

            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }

        private async Task<Issue> UploadReject(Issue currentIssue, string reason, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.Reject(currentIssue.ProjectId, currentIssue.Id, reason);

            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }

        private async Task<Issue> UploadClose(Issue currentIssue, string reason, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.Close(currentIssue.ProjectId, currentIssue.Id, reason);

            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }

        private async Task<Issue> UploadReopen(Issue currentIssue, string reason, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.Reopen(currentIssue.ProjectId, currentIssue.Id, reason);

            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }

        // Check the server response. If the response is in error then handle it.
        // If the result cannot be handled then return null. Otherwise return the issue
        // which should be deleted locally and replaced with the returned issue.
        private async Task<Issue> HandleServerErrorForStateChangeIfNeeded(ServerResult<Issue> result, bool isDirect, Issue currentIssue)
        {
            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            // In queue sync a forbidden state change is replaced by the server's version of the
            // issue, which discards the local change.
            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("Issue modification is not allowed, fetch the issue from the server and update locally (to remove fake modifications)....");
                    return await GetIssueFromServerForQueueSync(currentIssue.ProjectId, currentIssue.Id);
                }

                throw new UnauthorizedException();
            }

            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                // Direct callers get the server's error code as the exception message; queue sync
                // instead marks the local issue inactive.
                if (isDirect)
                {
                    throw new Exception(result.ErrorMessage);
                }

                _logger.Debug("Issue modification failed because the issue doesn't exist anymore, delete it locally");
                currentIssue.IsActive = false;
                return currentIssue;
            }

            // Any BadRequest code is handled the same way here: direct calls throw, and queue sync
            // refetches the issue.
            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                if (isDirect)
                {
                    throw new Exception(result.ErrorMessage);
                }

                _logger.Debug($"Issue modification is not allowed, server returne {result.ErrorMessage}");
                // we're modifing an issue that has changed in state => fetch the issue from the server and update locally (to remove fake modifications)....
                return await GetIssueFromServerForQueueSync(currentIssue.ProjectId, currentIssue.Id);
            }

            // Other statuses, including service-unavailable and network failures, do not throw
            // here in either mode; null is returned.
            return null;
        }

        private async Task<Issue> UploadSendBack(Issue currentIssue, string reason, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.SendBack(currentIssue.ProjectId, currentIssue.Id, reason);

            return await HandleServerErrorForStateChangeIfNeeded(result, isDirect, currentIssue);
        }


        /// <summary>
        /// Sends one property change, with the value converted by GetStringValue. oldValue is cast
        /// to string when a value has to be put back, so it must be a string or null; a null or
        /// unparsable value makes TryParse fail and the fallback is used. currentIssue may be null,
        /// and the NotFound and BadRequest branches then supply an issue themselves.
        /// </summary>
        private async Task<Issue> UploadModifiedIssue(Issue currentIssue, Guid projectId, Guid issueId, string propertyName, object value, object oldValue, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.UpdateIssue(projectId, issueId, propertyName, GetStringValue(value));

            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                // In queue sync a forbidden edit is replaced by the server copy, which removes the
                // local modification.
                if (!isDirect)
                {
                    _logger.Debug("Issue modification is not allowed, fetch the issue from the server and update locally (to remove fake modifications)....");
                    return await GetIssueFromServerForQueueSync(projectId, issueId);
                }

                throw new UnauthorizedException();
            }

            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                if (isDirect)
                {
                    throw new Exception("issues_issue_not_found");
                }

                _logger.Debug("Issue modifiation failed because the issue doesn't exist anymore, delete it locally");

                // When no local issue was passed in, a stub carrying only the Id is built so the
                // caller still receives an inactive issue to delete.
                currentIssue = currentIssue ?? new Issue
                {
                    Id = issueId
                };

                currentIssue.IsActive = false;
                return currentIssue;
            }

            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                if (isDirect)
                {
                    throw new Exception(result.ErrorMessage);
                }

                _logger.Debug($"Issue modification failed because of '{result.ErrorMessage}'");

                // Looks like the issue hasn't been modified in the end...
                // fetch the issue from the server and update locally (to remove fake modifications)....
                if (result.ErrorMessage == "assignee_not_found" || result.ErrorMessage == "cannot_assign_a_reviewer" || result.ErrorMessage == "cannot_assign_someone_else" ||
                    result.ErrorMessage == "issue_not_open" || result.ErrorMessage == "issue_not_inprogress_or_open" || result.ErrorMessage == "invalid_status_change")
                {
                    return await GetIssueFromServerForQueueSync(projectId, issueId);
                }

                // The remaining codes patch a single field, so a local issue is needed; if none
                // was passed in, the server copy is fetched.
                currentIssue = currentIssue ?? await GetIssueFromServerForQueueSync(projectId, issueId);

                // In this case put back the old value so isn't stored as modified.
                if (result.ErrorMessage == "issue_list_not_found")
                {
                    // A parsable old Guid string restores the list; otherwise TypeId is cleared.
                    currentIssue.TypeId = Guid.TryParse((string)oldValue, out Guid id) ? id : null;
                    _logger.Debug($"Putting the old list value back {id}");
                    return currentIssue;
                }

                if (result.ErrorMessage == "issue_priority_not_found")
                {
                    // Priority falls back to DefaultIssuePriority.Id instead of null when the old
                    // value cannot be parsed.
                    currentIssue.PriorityId = Guid.TryParse((string)oldValue, out Guid id) ? id : DefaultIssuePriority.Id;
                    _logger.Debug($"Putting the old priority value back {id}");
                    return currentIssue;
                }

                if (result.ErrorMessage == "issue_category_not_found")
                {
                    // The category has no fallback value, so an unparsable old value leads to a
                    // full refetch of the issue instead.
                    if (Guid.TryParse((string)oldValue, out Guid id))
                    {
                        currentIssue.CategoryId = id;
                        _logger.Debug($"Putting the old category value back {id}");
                    }
                    else
                    {
                        _logger.Debug($"Unable to revert to previous category so get the issue from the server.");
                        currentIssue = await GetIssueFromServerForQueueSync(projectId, issueId);
                    }
                    return currentIssue;
                }

                if (result.ErrorMessage == "issue_location_not_found")
                {
                    // A parsable old Guid restores the location; otherwise LocationId is cleared.
                    currentIssue.LocationId = Guid.TryParse((string)oldValue, out Guid id) ? id : null;
                    _logger.Debug($"Putting the old location value back {id}");
                    return currentIssue;
                }

            }

            // Statuses other than success, Forbidden, NotFound and BadRequest, and unmatched
            // BadRequest codes, return null.
            return null;
        }

        /// <summary>
        /// Returns true when the deletion no longer needs to be sent. A NotFound counts as success
        /// because the issue is already gone from the server. False is returned only for failures
        /// other than Forbidden.
        /// </summary>
        private async Task<bool> UploadDeleteIssue(Issue issue, bool isDirect)
        {
            ServerResult result = await _serviceClient.DeleteIssue(issue.ProjectId, issue.Id);

            if (result.IsSuccessful || result.StatusCode == HttpStatusCode.NotFound)
            {
                return true;
            }

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("Issue deletion is not allowed, fetch the issue from the server");

                    // we can't delete the issue... let's fetch the issue from the server and update it locally
                    ServerResult<Issue> issueResult = await _serviceClient.GetIssue(issue.ProjectId, issue.Id);

                    // The server copy is written into the local repository, which overwrites the
                    // pending local deletion with the server's state.
                    if (issueResult.IsSuccessful)
                    {
                        _logger.Debug("Received issue from server successfully, updating locally");

                        // fetched newest issue from server, now update locally
                        Issue serverIssue = issueResult.Payload;
                        var issueRepo = await _userDb.GetRepository<Issue>();
                        await issueRepo.InsertOrUpdate(serverIssue);
                        return true;
                    }

                    // looks like the user has been removed from the project and/or the issue has been removed 
                    // => ignore the error and pretend the deletion worked
                    _logger.Debug("User doesn't have the rights to the project or the issue, this means we can ignore the error and continue by pretending the deletion worked");

                    // A failed fetch after a Forbidden is treated as lost access, so true is still
                    // returned and the deletion leaves the queue.
                    return true;
                }

                throw new UnauthorizedException();
            }

            return false;
        }

        /// <summary>
        /// Replaces the issue's tasks in one call. Each of the four known BadRequest codes maps to
        /// a localization key for HandleIssueTasksBadRequest. Every other failure, including
        /// Forbidden and other BadRequest codes, goes to HandleSyncUpException.
        /// </summary>
        private async Task<Issue> UploadIssueTasks(Guid projectId, Guid issueId, IssueTask[] issueTasks, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.UpdateIssueTasks(projectId, issueId, issueTasks);

            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                if (result.ErrorMessage == "assignee_not_found")
                {
                    return await HandleIssueTasksBadRequest(projectId, issueId, "issues_assignee_not_found", isDirect);
                }
                if (result.ErrorMessage == "cannot_assign_a_reviewer")
                {
                    return await HandleIssueTasksBadRequest(projectId, issueId, "issues_cannot_assign_a_viewer", isDirect);
                }
                if (result.ErrorMessage == "cannot_assign_someone_else")
                {
                    return await HandleIssueTasksBadRequest(projectId, issueId, "issues_cannot_assign_someone_else", isDirect);
                }
                // looks like the issue hasn't been modified in the end...
                // fetch the issue from the server and update locally (to remove fake modifications)....
                if (result.ErrorMessage == "issue_not_inprogress_or_open")
                {
                    return await HandleIssueTasksBadRequest(projectId, issueId, "issue_not_inprogress_or_open", isDirect);
                }
            }

            return await HandleSyncUpException(projectId, issueId, result, isDirect);
        }

        private async Task<Issue> HandleIssueTasksBadRequest(Guid projectId, Guid issueId, string messageTextKey, bool isDirect)
        {
            // Direct calls show a localized error dialog and return null instead of throwing;
            // queue sync refetches the issue from the server.
            if (isDirect)
            {
                await _asyncAlert.ShowSystem(_localize.GetText("error"), _localize.GetText(messageTextKey), _localize.GetText("ok"));
                return null;
            }
            return await GetIssueFromServerForQueueSync(projectId, issueId);
        }

        /// <summary>
        /// Creates a location from its project, id and title only. A forbidden creation in queue
        /// sync returns the location inactive, which undoes it locally.
        /// </summary>
        private async Task<IssueLocation> UploadNewIssueLocation(IssueLocation issueLocation, bool isDirect)
        {
            ServerResult<IssueLocation> result = await _serviceClient.CreateIssueLocation(issueLocation.ProjectId, issueLocation.Id, issueLocation.Title).ConfigureAwait(false);

            if (result.IsSuccessful)
                return result.Payload;

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueLocation creation is forbidden, undo the creation locally and ignore error...");
                    issueLocation.IsActive = false;
                    return issueLocation;
                }

                // Direct calls get an UnauthorizedException carrying a message key.
                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
            }

            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // already exists
                if (result.ErrorMessage == "issuelocation_already_exists")
                {
                    return issueLocation;
                }

                if (result.ErrorMessage == "title_must_be_unique")
                {
                    // For direct call, show a user friendly dialog and abort
                    DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueLocation"));
                    // Otherwise change the title ourselves and try again...
                    issueLocation.Title = issueLocation.Title.ChangeDuplicatedName();
                    return await UploadNewIssueLocation(issueLocation, isDirect);
                }
            }

            // Any other response yields null.
            return null;
        }

        /// <summary>
        /// Sends a title change. A forbidden change in queue sync is replaced by the server copy.
        /// NotFound marks the location inactive regardless of isDirect.
        /// </summary>
        private async Task<IssueLocation> UploadModifiedIssueLocation(IssueLocation issueLocation, bool isDirect)
        {
            ServerResult<IssueLocation> result = await _serviceClient.UpdateIssueLocation(issueLocation.ProjectId, issueLocation.Id, issueLocation.Title).ConfigureAwait(false);

            if (result.IsSuccessful)
                return result.Payload;

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueLocation modification is forbidden, fetch from the server and update locally...");
                    return await GetIssueLocationFromServerForQueueSync(issueLocation);
                }

                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
            }

            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                issueLocation.IsActive = false;
                return issueLocation;
            }

            if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "title_must_be_unique")
            {
                // For direct call, show a user friendly dialog and abort
                DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueLocation"));
                // Otherwise change the title ourselves and try again...
                issueLocation.Title = issueLocation.Title.ChangeDuplicatedName();
                return await UploadModifiedIssueLocation(issueLocation, isDirect);
            }

            return null;
        }

        /// <summary>
        /// Returns the location unchanged on success or NotFound, since either way it is gone from
        /// the server.
        /// </summary>
        private async Task<IssueLocation> UploadDeletedIssueLocation(IssueLocation issueLocation, bool isDirect)
        {
            ServerResult result = await _serviceClient.DeleteIssueLocation(issueLocation.ProjectId, issueLocation.Id).ConfigureAwait(false);

            if (result.IsSuccessful)
                return issueLocation;

            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                return issueLocation;
            }

            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueLocation deletion is forbidden, undelete locally...");
                    // Setting IsActive back to true undoes the local deletion that the server
                    // refused.
                    issueLocation.IsActive = true;
                    return issueLocation;
                }

                throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_location");
            }

            // Any other response yields null.
            return null;
        }

        /// <summary>
        /// Fetches the server copy of a location. NotFound and Forbidden both mark the local
        /// location inactive, because it is either gone or no longer reachable; other failures
        /// yield null.
        /// </summary>
        private async Task<IssueLocation> GetIssueLocationFromServerForQueueSync(IssueLocation location)
        {
            ServerResult<IssueLocation> result = await _serviceClient.GetIssueLocation(location.ProjectId, location.Id);

            if (result.IsSuccessful)
                return result.Payload;

            if (result.StatusCode == HttpStatusCode.NotFound ||
                 result.StatusCode == HttpStatusCode.Forbidden)
            {
                location.IsActive = false;
                return location;
            }

            return null;
        }

        /// <summary>
        /// Uploads the batch of photos to one issue and returns the updated issue.
        /// </summary>
        private async Task<Issue> UploadNewPhoto(IssueSyncQueue.IssuePhotos photoses, bool isDirect)
        {
            ServerResult<Issue> result = await _serviceClient.AddIssuePhoto(photoses.Photos, photoses.ProjectId, photoses.IssueId);

            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // A duplicate photo is treated as already uploaded; the current server issue is
                // fetched and its payload returned.
                if (result.ErrorMessage == "photo_already_exists")
                {
                    // Ignore the error and fetch the issue from the server to update it locally
                    _logger.Debug("Failed to add photo because it already exists, ignoring error and fetching issue from server to update locally");
                    result = await _serviceClient.GetIssue(photoses.ProjectId, photoses.IssueId);
                    return result.Payload;
                }
            }

            // Every other failure, including other BadRequest codes, is handled by
            // HandleSyncUpException.
            return await HandleSyncUpException(photoses.ProjectId, photoses.IssueId, result, isDirect);
        }

        private async Task<Issue> UploadPhotoDescription(IssueSyncQueue.IssuePhotos photos, bool isDirect)
        {
            // for now there's no multiple photo description modifications implemented, so just use the first one from the list
            SimpleIssuePhoto simplePhoto = photos.Photos.FirstOrDefault();

            // An empty photo list returns null before any request is sent.
            if (simplePhoto == null)
                return null;

            ServerResult<Issue> result = await _serviceClient.UpdatePhotoDescription(photos.ProjectId, photos.IssueId, 
                                                                                     simplePhoto.PhotoId, simplePhoto.Description);

            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            // In queue sync a forbidden description change is replaced by the server copy, which
            // drops the local edit.
            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("Updating photo description is forbidden, fetch the issue from the server to remove the modification locally");
                    return await GetIssueFromServerForQueueSync(photos.ProjectId, photos.IssueId);
                }

                throw new UnauthorizedException();
            }

            // NotFound means the photo is missing on the server, so the whole issue is refetched
            // to get the current photo list.
            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                // photo doesn't exist on the server, fetch the issue and get the correct photo list
                _logger.Debug("Updating photo description failed because photo not found, fetch the issue from the server to update list of photos locally");
                result = await _serviceClient.GetIssue(photos.ProjectId, photos.IssueId);

                // if the issue hasn't been found on the server then mark it as deleted
                if (result.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.Debug("Issue not found, delete it locally");
                    var issueRepo = await _userDb.GetRepository<Issue>();
                    var issue = await issueRepo.Get(photos.IssueId);
                    issue.IsActive = false;
                    return issue;
                }
                // Otherwise the payload of the refetch is returned.
                return result.Payload;
            }

            // Other statuses, such as BadRequest, yield null.
            return null;
        }

        #endregion
    }
}
