/*
 * Pushes local changes to issue categories, custom values, field-value relations, comments and
 * files to the server, and turns each server answer into the entity the caller should keep. Each
 * upload method makes one _serviceClient call and branches on the ServerResult. Success returns
 * the server payload. Forbidden, not-found and known bad-request messages are mapped to a repaired
 * local entity: it is deactivated, undeleted, renamed and retried, or replaced by the server copy.
 * When isDirect is set, these cases may become an exception or an alert instead. Methods returning
 * Issue share HandleSyncUpException for the failures they do not handle themselves, and
 * RefreshIssuesIfNeeded turns a batch of changed entities into one refresh per project.
 */
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Shared;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService 
    {
        /// <summary>
        /// Gathers every ProjectId found in the issues and the five related lists, then refreshes
        /// each project once. For example, issues in project A plus categories in A and B give [A,
        /// B]. The issues list is read directly without Safe(), so it must not be null.
        /// </summary>
        private async Task RefreshIssuesIfNeeded(IList<Issue> issues, IList<IssueCategory> issueCategories, IList<IssueType> issueTypes, IList<IssueLocation> issueLocations, IList<IssueCustomField> issueCustomFields, IList<IssueCustomValue> issueCustomValues)
        {
            var projectsAffected = issues.Select(x => x.ProjectId)
                .Concat(issueCategories.Safe().Select(x => x.ProjectId))
                .Concat(issueTypes.Safe().Select(x => x.ProjectId))
                .Concat(issueLocations.Safe().Select(x => x.ProjectId))
                .Concat(issueCustomFields.Safe().Select(x => x.ProjectId))
                .Concat(issueCustomValues.Safe().Select(x => x.ProjectId))
                .Distinct().ToArray();

            await RefreshIssues(projectsAffected);
        }      

        /// <summary>
        /// Maps a failed issue-level result to what the caller should store. Queued forbidden
        /// changes are replaced by the server copy, which discards the local edit. Queued not-found
        /// issues come back deactivated. Direct calls throw or alert instead. Any other status
        /// yields null.
        /// </summary>
        private async Task<Issue> HandleSyncUpException(Guid projectId, Guid issueId, ServerResult<Issue> result, bool isDirect)
        {
            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("Issue modifications are not allowed, fetch the issue from the server and update locally (to remove modifications)...");
                    return await GetIssueFromServerForQueueSync(projectId, issueId);
                }
                else
                {
                    throw new UnauthorizedException();
                }
            }
            else if (result.StatusCode == HttpStatusCode.NotFound)
            {
                // A direct call only alerts the user and returns null, so nothing is deactivated
                // locally on this path.
                if(isDirect)
                {
                    await _asyncAlert.ShowSystem(_localize.GetText("error"), _localize.GetText("issues_issue_not_found"), _localize.GetText("ok"), null);
                    return null;
                }
                _logger.Debug("Issue modifications failed because issue not found, delete the issue locally...");
                var issueRepo = await _userDb.GetRepository<Issue>();
                // Falls back to a stub carrying only the Id, so there is always an issue to mark
                // inactive even when it is not stored locally.
                var issue = await issueRepo.Find(issueId) ?? new Issue { Id = issueId };
                issue.IsActive = false;
                return issue;
            }

            return null;
        }

        #region IssueCategory

        /// <summary>
        /// Creates the category on the server. On success the server's version replaces the local
        /// one; any status or message not handled below yields null.
        /// </summary>
        private async Task<IssueCategory> UploadNewIssueCategory(IssueCategory category, bool isDirect)
        {
            var result = await _serviceClient.CreateIssueCategory(category.ProjectId, category.Id, category.Acronym, category.Title).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                // For a queued creation the server refused, the category is deactivated and
                // returned, which undoes the creation locally instead of failing the sync.
                if (!isDirect)
                {
                    _logger.Debug("IssueCategory creation is forbidden, undo the creation locally and ignore error...");
                    category.IsActive = false;
                    return category;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");
                }
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // An "already exists" answer means the server already holds this Id, so the local
                // category is kept as if creation had succeeded.
                if(result.ErrorMessage == "category_already_exists")
                {
                    return category;
                }
                else if (result.ErrorMessage == "title_must_be_unique")
                {
                    DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueCategory"));
                    // The title is changed and the whole upload is repeated. This recursion goes
                    // on for as long as the server keeps answering title_must_be_unique, and it
                    // only runs after DenyIfIsDirect has returned.
                    category.Title = category.Title.ChangeDuplicatedName();
                    return await UploadNewIssueCategory(category, isDirect);
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the category's current acronym and title as an update. A refused queued update is
        /// replaced by the server copy, and a category missing on the server is deactivated whether
        /// or not the call is direct.
        /// </summary>
        private async Task<IssueCategory> UploadModifiedIssueCategory(IssueCategory category, bool isDirect)
        {
            var result = await _serviceClient.UpdateIssueCategory(category.ProjectId, category.Id, category.Acronym, category.Title).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCategory modification is forbidden, fetch from the server and update locally...");
                    return await GetIssueCategoryFromServerForQueueSync(category);
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");
                }
            }
            else if (result.StatusCode == HttpStatusCode.NotFound)
            {
                // NotFound is handled the same for direct and queued calls: the category is
                // treated as deleted.
                category.IsActive = false;                
                return category;
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "title_must_be_unique")
            {
                DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueCategory"));
                // Same rename-and-retry loop as in creation, here repeating the update.
                category.Title = category.Title.ChangeDuplicatedName();
                return await UploadModifiedIssueCategory(category, isDirect);
            }

            return null;
        }

        /// <summary>
        /// Deletion counts as done both on success and when the server no longer has the category.
        /// In both cases the local object is returned as it is.
        /// </summary>
        private async Task<IssueCategory> UploadDeletedIssueCategory(IssueCategory category, bool isDirect)
        {
            var result = await _serviceClient.DeleteIssueCategory(category.ProjectId, category.Id).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return category;
            }
            else if (result.StatusCode == HttpStatusCode.NotFound)
            {
                return category;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCategory deletion is forbidden, undelete locally...");
                    // Setting IsActive back to true undoes the local deletion the server refused.
                    category.IsActive = true;
                    return category;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");
                }
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "category_still_in_use_in_active_issue")
            {
                // A category still used by an active issue cannot be deleted yet. A queued call
                // restores it locally, while a direct call throws with the server's message.
                if (!isDirect)
                {
                    _logger.Debug("IssueCategory deletion is not allowed at this moment, undelete locally...");
                    category.IsActive = true;
                    return category;
                }
                else
                {
                    throw new Exception(result.ErrorMessage);
                }
            }

            return null;
        }

        /// <summary>
        /// Reloads the whole category list of the project and picks the entry with the same Id. The
        /// server entry wins; if it is missing, the local category is deactivated. A forbidden list
        /// request also deactivates it, and any other failure yields null.
        /// </summary>
        private async Task<IssueCategory> GetIssueCategoryFromServerForQueueSync(IssueCategory category)
        {
            var result = await _serviceClient.GetIssueCategories(category.ProjectId);
            if (result.IsSuccessful)
            {
                var existingCategory = result.Payload.FirstOrDefault(x => x.Id == category.Id);
                if (existingCategory == null)
                {
                    category.IsActive = false;
                    return category;
                }
                else
                {
                    return existingCategory;
                }
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                category.IsActive = false;
                return category;
            }

            return null;
        }

        #endregion

        #region IssueComment

        /// <summary>
        /// Posts a single comment. The server answers with the whole issue, which is returned, and
        /// failures go through HandleSyncUpException.
        /// </summary>
        private async Task<Issue> UploadNewComment(IssueComment comment, bool isDirect)
        {
            var result = await _serviceClient.AddIssueComment(comment.ProjectId, comment.IssueId, comment.Comment, comment.Date);
            
            if (result.IsSuccessful)
            {
                return result.Payload;
            }

            return await HandleSyncUpException(comment.ProjectId, comment.IssueId, result, isDirect);
        }

        #endregion    

        #region IssueCustomValue

        /// <summary>
        /// Asks the server for the value by project and field, and returns the payload as the
        /// replacement. A not-found or forbidden answer deactivates the local value.
        /// </summary>
        private async Task<IssueCustomValue> GetIssueCustomValueFromServerForQueueSync(IssueCustomValue issueCustomValue)
        {
            var result = await _serviceClient.GetIssueCustomValues(issueCustomValue.ProjectId, issueCustomValue.FieldId);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if(result.StatusCode == HttpStatusCode.NotFound
                || result.StatusCode == HttpStatusCode.Forbidden)
            {
                issueCustomValue.IsActive = false;
                return issueCustomValue;
            }

            return null;
        }

        /// <summary>
        /// Creates a custom value. Its handling mirrors UploadNewIssueCategory, with its own error
        /// keys.
        /// </summary>
        private async Task<IssueCustomValue> UploadNewIssueCustomValue(IssueCustomValue issueCustomValue, bool isDirect)
        {
            // An inactive value with no project and no title is refused before any request. The
            // error key points to the field-value relation path instead.
            if(!issueCustomValue.IsActive && issueCustomValue.ProjectId == Guid.Empty && issueCustomValue.Title == null)
            {
                throw new Exception("should_use_custom_field_value_relation");
            }

            var result = await _serviceClient.CreateIssueCustomValue(issueCustomValue.ProjectId, issueCustomValue.Id, issueCustomValue.FieldId, issueCustomValue.Title).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCustomValue creation is forbidden, undo the creation locally and ignore error...");
                    issueCustomValue.IsActive = false;
                    return issueCustomValue;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
                }
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // The server already holds this Id, so the local value is kept as created.
                if (result.ErrorMessage == "issueCustomValue_already_exists")
                {
                    return issueCustomValue;
                }
                else if (result.ErrorMessage == "custom_value_must_be_unique")
                {
                    DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueCustomValue"));
                    // The title is renamed and creation is retried recursively until the server
                    // accepts it or answers with another outcome.
                    issueCustomValue.Title = issueCustomValue.Title.ChangeDuplicatedName();
                    return await UploadNewIssueCustomValue(issueCustomValue, isDirect);
                }
            }

            return null;
        }

        /// <summary>
        /// Updates only the title of a custom value. A value with neither FieldId nor Title is
        /// rejected first with the same relation error key.
        /// </summary>
        private async Task<IssueCustomValue> UploadModifiedIssueCustomValue(IssueCustomValue issueCustomValue, bool isDirect)
        {
            if (issueCustomValue.FieldId == Guid.Empty && issueCustomValue.Title == null)
            {
                throw new Exception("should_use_custom_field_value_relation");
            }

            var result = await _serviceClient.UpdateIssueCustomValue(issueCustomValue.ProjectId, issueCustomValue.Id, issueCustomValue.Title).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCustomValue modification is forbidden, fetch from the server and update locally...");
                    // A queued update the server refused is replaced by the server copy, which
                    // comes from the per-field lookup.
                    return await GetIssueCustomValueFromServerForQueueSync(issueCustomValue);
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
                }
            }
            else if (result.StatusCode == HttpStatusCode.NotFound)
            {
                // A value missing on the server is deactivated, for direct and queued calls alike.
                issueCustomValue.IsActive = false;
                return issueCustomValue;
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "value_must_be_unique")
            {
                DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueCustomValue"));
                issueCustomValue.Title = issueCustomValue.Title.ChangeDuplicatedName();
                return await UploadModifiedIssueCustomValue(issueCustomValue, isDirect);
            }

            return null;
        }

        /// <summary>
        /// Deletion counts as done on success or when the value is already gone on the server. A
        /// refused queued deletion is undone by reactivating the value.
        /// </summary>
        private async Task<IssueCustomValue> UploadDeletedIssueCustomValue(IssueCustomValue issueCustomValue, bool isDirect)
        {
            var result = await _serviceClient.DeleteIssueCustomValue(issueCustomValue.ProjectId, issueCustomValue.Id).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return issueCustomValue;
            }
            else if (result.StatusCode == HttpStatusCode.NotFound)
            {
                return issueCustomValue;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCustomValue deletion is forbidden, undelete locally...");
                    issueCustomValue.IsActive = true;
                    return issueCustomValue;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_value");
                }
            }

            return null;
        }

        #endregion

        #region IssueCustomFieldValueRelation

        /// <summary>
        /// Creates the link between an issue, a field and an optional value. A missing ValueId is
        /// sent as Guid.Empty.
        /// </summary>
        private async Task<IssueCustomFieldValueRelation> UploadNewIssueCustomFieldValueRelation(Guid projectId, IssueCustomFieldValueRelation fieldValueRelation, bool isDirect)
        {
            var result = await _serviceClient.CreateIssueCustomRelations(projectId, fieldValueRelation.IssueId, fieldValueRelation.Id, fieldValueRelation.FieldId, fieldValueRelation.ValueId ?? Guid.Empty).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!isDirect)
                {
                    _logger.Debug("IssueCustomFieldValueRelation creation is forbidden, undo the creation locally and ignore error...");
                    // The relation is returned unchanged here, unlike the entity uploads above,
                    // which also deactivate what they return.
                    return fieldValueRelation;
                }
                else
                {
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_custom_relation");
                }
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                // An "Id already exists" answer is taken to mean an earlier attempt already
                // created the relation, so the local copy is kept.
                if (result.ErrorMessage == _relationIdAlreadyExistsError)
                {
                    return fieldValueRelation;
                }
            }

            return null;
        }

        /// <summary>
        /// Updates which value a relation points to and returns the updated issue. Only a queued
        /// not-found answer is repaired; a direct not-found, and any unhandled failure, yield null.
        /// </summary>
        private async Task<Issue> UploadModifiedIssueCustomFieldValueRelation(Guid projectId, IssueCustomFieldValueRelation fieldValueRelation, bool isDirect)
        {
            var result = await _serviceClient.UpdateIssueCustomRelations(projectId, fieldValueRelation.IssueId, fieldValueRelation.Id, fieldValueRelation.ValueId).ConfigureAwait(false);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "value_must_be_unique")
            {
                DenyIfIsDirect(isDirect, string.Format(_errorKeyFormat, "IssueCustomValue"));
                // Sending the same data again would be refused the same way, so the server copy wins.
                return await GetIssueFromServerForQueueSync(projectId, fieldValueRelation.IssueId);
            }
            else if (result.StatusCode == HttpStatusCode.NotFound && !isDirect)
            {
                return await HealModifiedIssueCustomFieldValueRelation(projectId, fieldValueRelation);
            }

            return null;
        }

        /// <summary>
        /// Repairs a queued relation update the server answered with NotFound, working from the
        /// server's current issue. An inactive or missing issue is returned as the server reported
        /// it. Otherwise the code looks for the server's relation on the same field and retargets,
        /// keeps or recreates it.
        /// </summary>
        private async Task<Issue> HealModifiedIssueCustomFieldValueRelation(Guid projectId, IssueCustomFieldValueRelation fieldValueRelation)
        {
            var serverIssue = await GetIssueFromServerForQueueSync(projectId, fieldValueRelation.IssueId);
            if (serverIssue == null || !serverIssue.IsActive)
            {
                return serverIssue;
            }

            // Matching is by FieldId, not by relation Id, because the server may hold the field's
            // relation under a different Id.
            var serverRelation = serverIssue.FieldValueRelations.Safe().FirstOrDefault(r => r.FieldId == fieldValueRelation.FieldId);

            // The server already has this exact relation, so the NotFound must have come from the
            // value. The server copy is kept as it is.
            if (serverRelation?.Id == fieldValueRelation.Id)
            {
                _logger.Debug($"Relation {fieldValueRelation.Id} update failed because its value no longer exists, keep the server copy");
                return serverIssue;
            }

            // Example: locally the field has relation R1, while the server has R2 for it. The
            // update is re-sent to R2 with the local ValueId.
            if (serverRelation != null)
            {
                _logger.Debug($"Relation {fieldValueRelation.Id} is {serverRelation.Id} on the server, retry the update on it");
                var retargeted = await _serviceClient.UpdateIssueCustomRelations(projectId, fieldValueRelation.IssueId, serverRelation.Id, fieldValueRelation.ValueId).ConfigureAwait(false);

                if (retargeted.IsSuccessful)
                {
                    return retargeted.Payload;
                }

                // If the retargeted relation is also gone, the server copy is kept; any other
                // failure yields null.
                return retargeted.StatusCode == HttpStatusCode.NotFound ? serverIssue : null;
            }

            // No relation exists on the server and no value is being set, so there is nothing to
            // create.
            if (!fieldValueRelation.ValueId.HasValue)
            {
                return serverIssue;
            }

            var valueId = fieldValueRelation.ValueId.Value;

            _logger.Debug($"Relation {fieldValueRelation.Id} does not exist on the server, create it");
            var created = await _serviceClient.CreateIssueCustomRelations(projectId, fieldValueRelation.IssueId,
                fieldValueRelation.Id, fieldValueRelation.FieldId, valueId).ConfigureAwait(false);

            // When the local Id is already taken on the server, creation is tried once more under
            // a fresh Guid; the second answer is not retried again.
            if (created.StatusCode == HttpStatusCode.BadRequest && created.ErrorMessage == _relationIdAlreadyExistsError)
            {
                _logger.Debug($"Relation {fieldValueRelation.Id} is taken by an inactive relation on the server, create it under a new Id");
                created = await _serviceClient.CreateIssueCustomRelations(projectId, fieldValueRelation.IssueId,
                    Guid.NewGuid(), fieldValueRelation.FieldId, valueId).ConfigureAwait(false);
            }

            if (created.IsSuccessful)
            {
                // The created relation is appended to the server issue's relations, so the
                // returned issue reflects the change without fetching it again.
                serverIssue.FieldValueRelations = serverIssue.FieldValueRelations.Safe()
                    .Concat(new[] { created.Payload }).ToArray();
                return serverIssue;
            }

            // NotFound or BadRequest on creation still returns the server copy; other failures
            // yield null.
            return created.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadRequest ? serverIssue : null;
        }

        #endregion

        #region IssueFile

        /// <summary>
        /// Uploads all files of the operation in one request and returns the updated issue.
        /// </summary>
        private async Task<Issue> UploadNewFiles(IssueSyncQueue.IssueFilesOperation operation, bool isDirect)
        {
            var result = await _serviceClient.AddIssueFiles(operation.ProjectId, operation.IssueId, operation.IssueFiles);
            if (result.IsSuccessful)
            {
                return result.Payload;
            }
            else if (result.StatusCode == HttpStatusCode.BadRequest && result.ErrorMessage == "file_already_exists")
            {
                // The file is already on the server, so the issue is reloaded and its payload
                // returned in place of the upload result.
                _logger.Debug("Failed to add file because it already exists, ignoring error and fetching issue from server to update locally");
                result = await _serviceClient.GetIssue(operation.ProjectId, operation.IssueId);
                return result.Payload;
            }

            return await HandleSyncUpException(operation.ProjectId, operation.IssueId, result, isDirect);
        }

        /// <summary>
        /// Deletes the files one request at a time and returns the last issue the server sent back.
        /// It returns null when no step produced an issue, for example when the file list is empty.
        /// </summary>
        private async Task<Issue> UploadDeletedFiles(IssueSyncQueue.IssueFilesOperation operation, bool isDirect)
        {
            Issue lastReceivedIssueFromServer = null;

            foreach (IssueFile file in operation.IssueFiles)
            {
                var result = await _serviceClient.DeleteFile(operation.ProjectId, operation.IssueId, file.Id);
                if (result.IsSuccessful)
                {
                    lastReceivedIssueFromServer = result.Payload;
                }
                else
                {
                    if (result.StatusCode == HttpStatusCode.Forbidden)
                    {
                        if (!isDirect)
                        {
                            _logger.Debug("Deleting file is forbidden, fetch the issue from the server to update locally");
                            // A direct call gets no handling here: the forbidden file is skipped
                            // and the loop moves on.
                            lastReceivedIssueFromServer = await GetIssueFromServerForQueueSync(operation.ProjectId, operation.IssueId);
                        }
                    }
                    // This is a separate if, not an else-if, so a forbidden result also reaches
                    // the else branch below and continues.
                    if(result.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.Debug("Deleting file failed because file not found, fetch the issue from the server to update list of photos locally");
                        result = await _serviceClient.GetIssue(operation.ProjectId, operation.IssueId);
                        // If the issue itself is gone, it is deactivated locally and returned at
                        // once, and the remaining files are not processed.
                        if(result.StatusCode == HttpStatusCode.NotFound)
                        {
                            _logger.Debug("Issue not found, delete it locally");
                            var issueRepo = await _userDb.GetRepository<Issue>();
                            var issue = await issueRepo.Get(operation.IssueId);
                            issue.IsActive = false;
                            return issue;
                        }
                        // Otherwise the reloaded issue becomes the latest known server state.
                        lastReceivedIssueFromServer = result.Payload;
                    }
                    else
                    {
                        continue;
                    }
                }
            }

            return lastReceivedIssueFromServer;
        }

        #endregion
    }
}
