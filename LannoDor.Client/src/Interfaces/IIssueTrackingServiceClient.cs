/*
 * Declares the issue tracking calls of a project: issues, their state changes, comments, files and
 * photos, plus the project's categories, types, locations, custom values and exports. All calls
 * but two take the project id first; CreateIssue takes only the Issue, and AddIssuePhoto puts the
 * photos before the ids. The create calls for categories, types, locations, custom values and
 * relations take an id chosen by the caller. Deleting an issue or a lookup item answers with a
 * bare ServerResult, while file and photo deletes answer with an Issue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;

namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// The issue tracking calls of a project. Most changes answer with the issue as the server now
    /// holds it.
    /// </summary>
    public interface IIssueTrackingServiceClient
    {
        Task<ServerResult<IssueStructure>> GetIssuesStructure(Guid projectId, DateTimeOffset? modifiedSince);

        Task<ServerResult<Issue>> GetIssue(Guid projectId, Guid issueId);

        Task<ServerResult<Issue>> CreateIssue(Issue issue);

        /// <summary>
        /// Sets one named property, with its value passed as a string, so the caller turns numbers,
        /// dates and ids into text first.
        /// </summary>
        Task<ServerResult<Issue>> UpdateIssue(Guid projectId, Guid issueId, string propertyName, string value);

        Task<ServerResult> DeleteIssue(Guid projectId, Guid issueId);

        Task<ServerResult<Issue>> UpdateIssueTasks(Guid projectId, Guid issueId, IssueTask[] issueTasks);

        /// <summary>
        /// Complete carries a comment and photos, while the state changes below carry only a
        /// reason.
        /// </summary>
        Task<ServerResult<Issue>> Complete(Guid projectId, Guid issueId, string comment, IList<SimpleIssuePhoto> photos);

        /// <summary>
        /// Retract, Reject, Close, Reopen and SendBack share one shape: project, issue and a reason
        /// in, the Issue out.
        /// </summary>
        Task<ServerResult<Issue>> Retract(Guid projectId, Guid issueId, string reason);

        Task<ServerResult<Issue>> Reject(Guid projectId, Guid issueId, string reason);

        Task<ServerResult<Issue>> Close(Guid projectId, Guid issueId, string reason);

        Task<ServerResult<Issue>> Reopen(Guid projectId, Guid issueId, string reason);

        Task<ServerResult<Issue>> SendBack(Guid projectId, Guid issueId, string reason);

        /// <summary>
        /// The caller supplies the comment's date together with its text.
        /// </summary>
        Task<ServerResult<Issue>> AddIssueComment(Guid projectId, Guid issueId, string comment, DateTimeOffset date);

        Task<ServerResult<Issue>> AddIssueFiles(Guid projectId, Guid issueId, IssueFile[] files);

        Task<ServerResult<Issue>> DeleteFile(Guid projectId, Guid issueId, Guid fileId);

        Task<ServerResult<Issue>> AddIssuePhoto(IList<SimpleIssuePhoto> photos, Guid projectId, Guid issueId);

        Task<ServerResult<Issue>> UpdatePhotoDescription(Guid projectId, Guid issueId, Guid photoId, string description);

        Task<ServerResult<Issue>> DeletePhoto(Guid projectId, Guid issueId, Guid photoId);

        /// <summary>
        /// Creating a relation answers with the relation itself, while updating one answers with
        /// the whole Issue.
        /// </summary>
        Task<ServerResult<IssueCustomFieldValueRelation>> CreateIssueCustomRelations(Guid projectId, Guid issueId, Guid relationId, Guid fieldId, Guid valueId);

        /// <summary>
        /// The signature allows a null valueId here, unlike the create call above.
        /// </summary>
        Task<ServerResult<Issue>> UpdateIssueCustomRelations(Guid projectId, Guid issueId, Guid relationId, Guid? valueId);

        Task<ServerResult<IssueCategory[]>> GetIssueCategories(Guid projectId);

        /// <summary>
        /// Category, type, location and custom value creates all take the new item's id from the
        /// caller.
        /// </summary>
        Task<ServerResult<IssueCategory>> CreateIssueCategory(Guid projectId, Guid categoryId, string acronym, string title);

        Task<ServerResult<IssueCategory>> UpdateIssueCategory(Guid projectId, Guid categoryId, string acronym, string title);

        Task<ServerResult> DeleteIssueCategory(Guid projectId, Guid categoryId);

        Task<ServerResult<IssueType[]>> GetIssueTypes(Guid projectId);

        Task<ServerResult<IssueType>> CreateIssueType(Guid projectId, Guid typeId, string title);

        Task<ServerResult<IssueType>> UpdateIssueType(Guid projectId, Guid typeId, string title);

        Task<ServerResult> DeleteIssueType(Guid projectId, Guid typeId);

        /// <summary>
        /// Locations can be fetched one by one, while categories and types are read only as whole
        /// lists.
        /// </summary>
        Task<ServerResult<IssueLocation>> GetIssueLocation(Guid projectId, Guid locationId);

        Task<ServerResult<IssueLocation>> CreateIssueLocation(Guid projectId, Guid locationId, string title);

        Task<ServerResult<IssueLocation>> UpdateIssueLocation(Guid projectId, Guid locationId, string title);

        Task<ServerResult> DeleteIssueLocation(Guid projectId, Guid locationId);

        /// <summary>
        /// The current server copy of the custom value of a field.
        /// </summary>
        Task<ServerResult<IssueCustomValue>> GetIssueCustomValues(Guid projectId, Guid fieldId);

        /// <summary>
        /// The field id ties a new value to its field at creation; the update below takes only the
        /// value id.
        /// </summary>
        Task<ServerResult<IssueCustomValue>> CreateIssueCustomValue(Guid projectId, Guid valueId, Guid fieldId, string title);

        Task<ServerResult<IssueCustomValue>> UpdateIssueCustomValue(Guid projectId, Guid valueId, string title);

        Task<ServerResult> DeleteIssueCustomValue(Guid projectId, Guid valueId);

        /// <summary>
        /// Exports the project's issues (or a folder's, when folderId is given) to a file that the
        /// server sends to the user.
        /// </summary>
        Task<ServerResult<IssueExport>> ExportIssues(Guid projectId, Guid? folderId, IssueExportRequest request);
    }
}
