/*
 * Holds string constants and no logic: two account labels in AccountConstants and, in
 * AnalyticsStrings, snake_case event names, camelCase control and list-item identifiers, and
 * nested classes that group keys for the daily reports view, preferences menu, project settings
 * and workflows. Every member is const, so each value is copied into any calling assembly at
 * compile time, and changing a value only takes effect once those callers are rebuilt. Callers
 * receive the string value, never the member name, so a name and its value can differ without
 * changing behavior.
 */
namespace LannoDor.Core
{
    /// <summary>
    /// Two parenthesised labels; nothing shown here reads them, so search callers before changing
    /// the text.
    /// </summary>
    public static class AccountConstants
    {
        public const string DeletedTag = "(Deleted Account)";
        public const string RemovedTag = "(Removed Account)";
    }

    /// <summary>
    /// Top-level members are flat keys; the nested static classes add a second level, referenced as
    /// AnalyticsStrings.Workflows.BtnAddPhotos and so on, so a key's full path includes its group.
    /// </summary>
    public static class AnalyticsStrings
    {
        /// <summary>
        /// Annotation tool values follow annotation_&lt;tool&gt;_tool_clicked; multi-word tools
        /// such as ArrowWithText are run together in lower case, as arrowwithtext, rather than
        /// split by underscores.
        /// </summary>
        public const string AnnotationMultiselectToolClicked = "annotation_multiselect_tool_clicked";
        public const string AnnotationCloudToolClicked = "annotation_cloud_tool_clicked";
        public const string AnnotationArrowWithTextToolClicked = "annotation_arrowwithtext_tool_clicked";
        public const string AnnotationMarkerToolClicked = "annotation_marker_tool_clicked";
        public const string AnnotationHighlighterToolClicked = "annotation_highlighter_tool_clicked";
        public const string AnnotationPhotoToolClicked = "annotation_photo_tool_clicked";
        public const string AnnotationIssueToolClicked = "annotation_issue_tool_clicked";
        public const string AnnotationTextToolClicked = "annotation_text_tool_clicked";
        public const string AnnotationMeasureToolClicked = "annotation_measure_tool_clicked";
        public const string AnnotationHyperlinkToolClicked = "annotation_hyperlink_tool_clicked";
        public const string AnnotationSmartlinkToolClicked = "annotation_smartlink_tool_clicked";
        public const string AnnotationCountToolClicked = "annotation_count_tool_clicked";
        public const string AnnotationLayersToolClicked = "annotation_layers_tool_clicked";
        public const string AnnotationStampToolClicked = "annotation_stamp_tool_clicked";
        public const string AnnotationShapeToolClicked = "annotation_shape_tool_clicked";
        public const string AnnotationColorToolClicked = "annotation_color_tool_clicked";

        /// <summary>
        /// List item keys use camelCase with a listItem prefix, unlike the snake_case event names
        /// above.
        /// </summary>
        public const string ListItemTermsConditions = "listItemTermsConditions";
        public const string ListItemPrivacyPolicy = "listItemPrivacyPolicy";
        public const string ListItemLanguageEnglish = "listItemLanguageEnglish";
        public const string ListItemLanguageFrench = "listItemLanguageFrench";

        /// <summary>
        /// Control keys use a btn prefix for buttons and txt for the search box; these values carry
        /// no group prefix, so the same value could be reused by another screen.
        /// </summary>
        public const string BtnSelect = "btnSelect";
        public const string BtnSelectCancel = "btnSelectCancel";
        public const string BtnClose = "btnClose";
        public const string BtnShare = "btnShare";
        public const string BtnDownload = "btnDownload";
        public const string BtnCompare = "btnCompare";
        public const string BtnLists = "btnLists";
        public const string BtnMenu = "btnMenu";
        public const string BtnBack = "btnBack";
        public const string BtnAdd = "btnAdd";
        public const string TxtSearchBox = "txtSearchBox";
        public const string BtnSource = "btnSource";
        public const string BtnNewIssueCreate = "btnNewIssueCreate";

        /// <summary>
        /// Further snake_case event names, in the same style as the annotation tool group.
        /// </summary>
        public const string AccountDeletedSuccessfully = "account_deleted_successfully";
        public const string LeaveFeedback = "leave_feedback";

        /// <summary>
        /// The value ends in the plural reports while the member name is singular; anything
        /// matching on the string must use the value as written.
        /// </summary>
        public const string OnboardingDailyReport = "onboarding_daily_reports";
        public const string LeaveWorkflowsFeedback = "leave_workflows_feedback";

        /// <summary>
        /// Keys for controls on the daily reports screen; the value of BtnAddNewDailyReport is
        /// spelled differently from its member name, and callers get the value.
        /// </summary>
        public static class DailyReportsView
        {
            public const string BtnToday = "btnToday";
            public const string BtnAddNewDailyReport = "btnCreateNewDalyReport";
            public const string BtnShowDatePicker = "btnShowDatePicker";
        }

        /// <summary>
        /// One camelCase key per preference toggle or setting, each named after the member it
        /// belongs to.
        /// </summary>
        public static class PreferencesMenu
        {
            public const string NewMarkupsArePublic = "newMarkupsArePublic";
            public const string NewLayersArePublic = "newLayersArePublic";
            public const string ShowMarkupSidebar = "showMarkupSidebar";
            public const string ShowMarkupMoveHandle = "showMarkupMoveHandle";
            public const string ShowDocNavigationArrows = "showDocNavigationArrows";
            public const string DisplaySheetDescriptionsInListView = "displaySheetDescriptionsInListView";
            public const string UseCellularDataToSync = "useCellularDataToSync";
            public const string UseTouchID = "useTouchID";
            public const string DeviationConvertStrokeToLine = "deviationConvertStrokeToLine";
            public const string MaxCacheSize = "maxCacheSize";
        }

        /// <summary>
        /// Project settings come in parallel Notification and Email sets covering published
        /// documents, issues and daily reports; DeletedUserItemsEmail and
        /// DailyReportsAccountDeletedNotification have no counterpart in the other set.
        /// </summary>
        public static class ProjectSettings
        {
            public const string ContentSearchInPdf = "contentSearchInPdf";
            public const string TextSearchOnLatestRevisions = "textSearchOnLatestRevisions";
            public const string PublishedDocumentsNotification = "publishedDocumentsNotification";
            public const string IssuesCreatedByMeNotification = "issuesCreatedByMeNotification";
            public const string IssuesAssignedToMeNotification = "issuesAssignedToMeNotification";
            public const string DailyReportsCreatedByMeNotification = "dailyReportsCreatedToMeNotification";
            public const string DailyReportsAssignedToMeNotification = "dailyReportsAssignedToMeNotification";
            public const string DailyReportsAccountDeletedNotification = "dailyReportsAccountDeletedNotification";
            public const string PublishedDocumentsEmail = "publishedDocumentsEmail";
            public const string IssuesCreatedByMeEmail = "issuesCreatedByMeEmail";
            public const string IssuesAssignedToMeEmail = "issuesAssignedToMeEmail";
            public const string DeletedUserItemsEmail = "deletedUserItemsEmail";
            public const string DailyReportsCreatedByMeEmail = "dailyReportsCreatedByMeEmail";
            public const string DailyReportsAssignedToMeEmail = "dailyReportsAssignedToMeEmail";
            
        }

        /// <summary>
        /// Workflow keys mix a btn prefix for buttons with a Dropdown suffix for pickers; several
        /// values repeat the word workflow even though the group name already implies it.
        /// </summary>
        public static class Workflows
        {
            public const string BtnCreateWorkflow = "btnCreateWorkflow";
            public const string BtnCloseWorkflowBanner = "btnCloseWorkflowBanner";
            public const string BtnWorkflowExportExcel = "btnWorkflowExcelExport";
            public const string GroupByDropdown = "workflowGroupByDropdown";
            public const string BtnWorkflowFilter = "btnWorkflowFilter";
            public const string BtnWorkflowDetailMenu = "btnWorkflowDetailMenu";

            /// <summary>
            /// Three attachment buttons, each with a distinct value, so they can be told apart even
            /// though they act on related content.
            /// </summary>
            public const string BtnAddPhotos = "btnAddPhotos";
            public const string BtnAddDocuments = "btnAddDocuments";
            public const string BtnAttachFiles = "btnAttachFiles";

            public const string BtnWorkflowMenu = "btnWorkflowMenu";
            public const string AssigneesDropdown = "assigneesDropdown";
            public const string StatusDropdown = "statusDropdown";
            public const string PriorityDropdown = "priorityDropdown";
            public const string RaisedByDropdown = "raisedByDropdown";
            /// <summary>
            /// The value ends in an underscore; TypeListItemAd below is this same value followed by
            /// Ad.
            /// </summary>
            public const string TypeListItem = "workflowType_";
            public const string TypeListItemAd = "workflowType_Ad";
            public const string DisciplinesDropdown = "disciplinesDropdown";
        }
    }
}
