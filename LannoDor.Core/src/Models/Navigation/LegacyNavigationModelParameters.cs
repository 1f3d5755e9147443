/*
 * Holds string keys for navigation parameters, one const per named value such as project, issue,
 * document, folder, annotation, filter and daily report identifiers. The namespace is
 * Models.Navigation rather than one under LannoDor, so callers must import it by that name. Each
 * value is const and copied into callers at compile time, so a changed value reaches a caller only
 * after that caller is rebuilt, and every reader must use the same key string as the writer.
 */
namespace Models.Navigation
{
    public static class LegacyNavigationModelParameters
    {
        /// <summary>
        /// Identifier keys use camelCase with an Id suffix, such as projectId and issueId.
        /// </summary>
        public const string ProjectId = "projectId";
        public const string Notification = "notification";
        public const string IssueId = "issueId";
        public const string IssueNavigationModel = "issueNavigationModel";
        public const string AnnotationId = "annotationId";
        public const string IsEntryPoint = "isEntryPoint";
        public const string DocumentId = "documentId";
        public const string DocumentName = "documentName";
        public const string DocumentRevisionOf = "documentRevisionOf";
        public const string FolderId = "folderId";
        public const string FolderName = "folderName";
        public const string CurrentShape = "currentShape";
        public const string CurrentState = "currentState";
        public const string Location = "location";
        public const string History = "history";
        public const string IsBackground = "isBackground";
        public const string CurrentViewFilePath = "currentViewFilePath";
        public const string SheetName = "sheetName";
        public const string CanAnnotatePhoto = "canAnnotatePhoto";
        /// <summary>
        /// The value canSeeToggle is shorter than the member name; whatever reads it must match the
        /// value exactly.
        /// </summary>
        public const string CanSeeRevisionToggle = "canSeeToggle";
        public const string UsersInProject = "usersInProject";
        /// <summary>
        /// The value is all lower case, unlike the camelCase used by most of the other keys here.
        /// </summary>
        public const string SmartLink = "smartlink";
        public const string HyperlinkAnnotationId = "hyperlinkAnnotationId";
        public const string Hyperlink = "hyperlink";
        public const string CanEdit = "canEdit";
        public const string NavigateToEdit = "navigateToEdit";
        public const string GroupId = "groupId";
        /// <summary>
        /// The member is ProjectRole but the key is just role.
        /// </summary>
        public const string ProjectRole = "role";
        public const string SelectedLayerId = "selectedLayerId";
        /// <summary>
        /// Documents and Folders differ from Document and Folder only by a final s, so picking the
        /// wrong member silently passes a different key.
        /// </summary>
        public const string Documents = "documents";
        public const string Folders = "folders";
        public const string CanShareWithALink = "canShareWithALink";
        public const string HideFavorite = "hideFavorite";
        public const string IsFromNewLogin = "isFromNewLogin";
        public const string Document = "document";
        public const string CurrentPage = "currentPage";
        public const string Email = "email";
        public const string FullSheetFilePath = "fullSheetFilePath";
        public const string Page = "page";
        public const string PageCount = "pageCount";
        /// <summary>
        /// The generic key id sits beside the more specific keys such as issueId and documentId,
        /// which are separate keys.
        /// </summary>
        public const string Id = "id";
        /// <summary>
        /// Filter selection keys all follow selected&lt;Thing&gt;Ids, one for each filter
        /// dimension.
        /// </summary>
        public const string SelectedStatuses = "selectedStatuses";
        public const string SelectedTypeIds = "selectedTypeIds";
        public const string SelectedAssigneeIds = "selectedAssigneeIds";
        public const string SelectedLocationIds = "selectedLocationIds";
        public const string SelectedCategoryIds = "selectedCategoryIds";
        public const string SelectedPriorityIds = "selectedPriorityIds";
        public const string SelectedCustomValueIds = "selectedCustomValueIds";
        public const string ClearUrl = "clearUrl";
        public const string Url = "url";
        public const string CacheId = "cacheId";
        /// <summary>
        /// FolderIds and DocumentIds are plural variants of folderId and documentId and are
        /// distinct keys.
        /// </summary>
        public const string FolderIds = "folderIds";
        public const string DocumentIds = "documentIds";
        public const string IsShare = "isShare";
        /// <summary>
        /// Date keys for the report date and the project date, separate from ProjectTimezone below.
        /// </summary>
        public const string ReportDate = "reportDate";
        public const string ProjectDate = "projectDate";
        public const string CanAddDailyReport = "canAddDailyReport";
        public const string ShowRecentlyViewed = "showRecentlyViewed";
        public const string DailyReportSection = "dailyReportSection";
        public const string Reporter = "reporter";
        public const string Reviewer = "reviewer";
        public const string ProjectTimezone = "projectTimezone";
        public const string Text = "text";
        public const string DocumentNavigation = "documentNavigation";
        public const string WorkflowTypeId = "workflowTypeId";
        public const string ProjectSyncStatus = "projectSyncStatus";
        public const string IncludeOnlyPdfs = "includeOnlyPdfs";
        public const string TakeoffSnapshotId = "takeoffSnapshotId";
        public const string ViewportId = "viewportId";
        public const string FilterColumn = "filterColumn";
    }
}
