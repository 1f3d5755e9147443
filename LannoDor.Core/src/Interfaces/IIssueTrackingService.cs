/*
 * Declares issue-tracking state and operations for a project. It includes permission flags,
 * observable lists of issues and of their categories, types, locations, priorities and custom
 * fields, a settable CurrentIssue, and filter setters. Most create, update and delete calls return
 * Task<bool>. Several calls take no issue argument, among them UpdateDescription, AddComment and
 * the photo and file methods. SetLoadedProject and RefreshIssues change the loaded data, while
 * CreateOrUpdateIssueStructure writes a whole set of issue lists through a given database
 * connection.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using Photo = LannoDor.Client.Entities.Photo;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IIssueTrackingService
    {
        Guid CurrentProjectId { get; }
        string CurrentProjectName { get; }
        bool CanManageIssueCategories { get; }
        bool CanManageIssueLists { get; }
        bool CanManageLocation { get; }
        bool CanManageCustomValue { get; }
        bool CanCreateAnIssue { get; }
        bool CanEditOtherIssues { get; }
        bool ForceAdditionalInfoOnCompletion { get; }
        bool ClosedIssuesLoaded { get; }
        ObservableList<IssueItemViewModel> Issues { get; }
        ObservableList<IssueCategory> IssueCategories { get; }
        /// <summary>
        /// A plain List, unlike the ObservableList collections around it.
        /// </summary>
        List<UserStatus> IssueAssigneesWithStatus { get; }
        ObservableList<IssueType> IssueTypes { get; }
        ObservableList<IssueLocation> IssueLocations { get; }
        ObservableList<IssuePriority> IssuePriorities { get; }
        ObservableList<IssueCustomValue> IssueCustomValues { get; }
        ObservableList<IssueCustomField> IssueCustomFields { get; }
        /// <summary>
        /// The only property in this interface that has a setter.
        /// </summary>
        IssueModel CurrentIssue { get; set; }
        IssuePriority DefaultIssuePriority { get; }
        /// <summary>
        /// Paired with FilterBySingleIssueId, which takes the same nullable Guid, so null is a
        /// valid value on both.
        /// </summary>
        IObservable<Guid?> GetAndObserveFilterBySingleIssueId();
        void SetShowFlaggedOnly(bool showFlagged);
        void SetShowAssignedToMeOnly(bool showAssignedToMeOnly);
        void SetShowCreatedByMeOnly(bool showCreatedByMeOnly);
        void FilterBySingleIssueId(Guid? issueId);
        void ClearPersistentFilters();
        /// <summary>
        /// folderId and documentId are nullable but must be passed, while projectId is optional and
        /// defaults to null.
        /// </summary>
        Task<IssueExport> Export(Guid? folderId, Guid? documentId, IssueExportRequest request, Guid? projectId = default);
        Task SetLoadedProject(Guid projectId);
        void SelectIssueItem(Guid issueId);
        /// <summary>
        /// Answers synchronously with a bool, unlike the asynchronous load and refresh calls around
        /// it.
        /// </summary>
        bool DocumentHasIssues(Guid documentRevisionOfOrDocumentId);
        /// <summary>
        /// projectsAffected defaults to null, so callers may leave it out.
        /// </summary>
        Task RefreshIssues(Guid[] projectsAffected = null);
        Task LoadClosedIssuesAsync();
        /// <summary>
        /// The project's stored issues that sit on a document, mapped through selector; closed
        /// issues are included only with ignoreClose.
        /// </summary>
        Task<TResult[]> LoadIssuesOfLatestRevisionsOfProjectIfExisting<TResult>(Guid projectId, Func<Issue, TResult> selector, System.Threading.CancellationToken token, bool ignoreClose = false);
        User GetUnassignedUser();
        Task<bool> CreateIssueLocation(IssueLocation issueLocation);
        Task<bool> UpdateIssueLocation(IssueLocation issueLocation);
        Task<bool> DeleteIssueLocation(IssueLocation issueLocation);
        /// <summary>
        /// documentId is optional and defaults to null.
        /// </summary>
        Task StartNewIssueCreation(Guid categoryId, Guid? documentId = default);
        /// <summary>
        /// Takes an IssueModel that defaults to null and returns an IssueModel as its result.
        /// </summary>
        Task<IssueModel> FinalizeNewIssueCreation(IssueModel issueModel = null);
        Task<IssueModel> CreateIssueCopy(AnnotationViewModel annotation, Document document);
        Task UpdateDescription(string value);
        /// <summary>
        /// Each of these status calls takes free text, or IssueCompletionInfo for completion, and
        /// returns a Task of bool.
        /// </summary>
        Task<bool> SendBackIssue(string reason);
        Task<bool> RetractIssue(string comment);
        Task<bool> RejectIssue(string comment);
        Task<bool> CloseIssue(string reason);
        Task<bool> ReopenIssue(string reason);
        Task<bool> CompleteIssue(IssueCompletionInfo completionInfo);
        /// <summary>
        /// Takes the property name and both the new and the old value as untyped objects, so
        /// callers must supply both.
        /// </summary>
        Task<bool> UpdateCurrentIssue(string property, object value, object oldValue);
        Task SyncDownCurrentProject();
        /// <summary>
        /// Takes a database connection and every issue-related list in one call. isDelta must be
        /// passed and has no default.
        /// </summary>
        Task CreateOrUpdateIssueStructure(IDatabaseConnection userDb, Guid projectId, IList<Issue> issues, IList<IssueCategory> issueCategories, IList<IssueType> issueTypes, IList<IssueLocation> issueLocations, IList<IssueCustomField> issueCustomFields, IList<IssueCustomValue> issueCustomValues, bool isDelta);
        Task<bool> UpdateIssueTypes(IssueType issueType);
        Task SyncUp();
        /// <summary>
        /// There are two overloads: one takes only the tasks, the other also takes the IssueModel
        /// they belong to.
        /// </summary>
        Task<bool> UpdateIssueTasks(IssueTask[] tasks);
        Task<bool> UpdateIssueTasks(IssueModel issueModel, IssueTask[] tasks);
        Task<bool> CreateIssueType(IssueType issueType);
        Task<bool> DeleteIssueType(IssueType issueType);
        /// <summary>
        /// The photo calls take no issue argument and return a plain Task with no success flag.
        /// </summary>
        Task AddPhotos(IList<Photo> photos);
        Task ModifyPhotoDescription(Guid photoId, string description);
        Task DeletePhotos(IList<Guid> photosToRemove); 
        Task<bool> CreateIssueCustomValue(IssueCustomValue issueCustomValue);
        Task<bool> UpdateIssueCustomValue(IssueCustomValue issueCustomValue);
        Task<bool> DeleteIssueCustomValue(IssueCustomValue issueCustomValue);
        /// <summary>
        /// Both custom-field relation calls take the Issue entity explicitly, unlike most members
        /// here.
        /// </summary>
        Task<bool> CreateIssueCustomFieldValueRelation(Issue issue, IssueCustomFieldValueRelation fieldValueRelation);
        Task<bool> UpdateIssueCustomFieldValueRelation(Issue issue, IssueCustomFieldValueRelation relation);
        Task<bool> CreateIssueCategory(IssueCategory category);
        Task<bool> UpdateIssueCategory(IssueCategory category);
        Task<bool> DeleteIssueCategory(IssueCategory category);
        /// <summary>
        /// The comment and file calls also return a plain Task and name no issue.
        /// </summary>
        Task AddComment(string comment);
        Task DeleteFiles(IssueFile[] filesToRemove);
        Task AddFiles(IssueFile[] files);
    }
}
