namespace LannoDor.Core {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Resolution.
        /// </summary>
        public static string workflowhistoryfieldfilter_resolution {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_resolution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string workflowhistoryfieldfilter_comments {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_comments", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_photos {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_photos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project Documents.
        /// </summary>
        public static string workflowhistoryfieldfilter_projectdocuments {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_projectdocuments", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_attachments {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_attachments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pins.
        /// </summary>
        public static string workflowhistoryfieldfilter_pins {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_pins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workflow configuration.
        /// </summary>
        public static string workflowhistoryfieldfilter_workflowconfiguration {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_workflowconfiguration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ref under Number.
        /// </summary>
        public static string workflow_list_header_number_ref {
            get {
                return ResourceManager.GetString("workflow_list_header_number_ref", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description under Title.
        /// </summary>
        public static string workflow_list_header_title_desc {
            get {
                return ResourceManager.GetString("workflow_list_header_title_desc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Photos.
        /// </summary>
        public static string worflow_photos_jump_to {
            get {
                return ResourceManager.GetString("worflow_photos_jump_to", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string workflow_comment_jump_to {
            get {
                return ResourceManager.GetString("workflow_comment_jump_to", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Files.
        /// </summary>
        public static string workflow_files_jump_to {
            get {
                return ResourceManager.GetString("workflow_files_jump_to", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overdue.
        /// </summary>
        public static string DueDateFilters_Overdue {
            get {
                return ResourceManager.GetString("DueDateFilters_Overdue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Today.
        /// </summary>
        public static string DueDateFilters_Today {
            get {
                return ResourceManager.GetString("DueDateFilters_Today", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tomorrow.
        /// </summary>
        public static string DueDateFilters_Tomorrow {
            get {
                return ResourceManager.GetString("DueDateFilters_Tomorrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Next 3 Days.
        /// </summary>
        public static string DueDateFilters_Next3Days {
            get {
                return ResourceManager.GetString("DueDateFilters_Next3Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Next 7 Days.
        /// </summary>
        public static string DueDateFilters_Next7Days {
            get {
                return ResourceManager.GetString("DueDateFilters_Next7Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Next 14 Days.
        /// </summary>
        public static string DueDateFilters_Next14Days {
            get {
                return ResourceManager.GetString("DueDateFilters_Next14Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 7 Days.
        /// </summary>
        public static string DueDateFilters_Last7Days {
            get {
                return ResourceManager.GetString("DueDateFilters_Last7Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 14 Days.
        /// </summary>
        public static string DueDateFilters_Last14Days {
            get {
                return ResourceManager.GetString("DueDateFilters_Last14Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Today.
        /// </summary>
        public static string DateFilters_Today {
            get {
                return ResourceManager.GetString("DateFilters_Today", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 7 Days.
        /// </summary>
        public static string DateFilters_Last7Days {
            get {
                return ResourceManager.GetString("DateFilters_Last7Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 14 Days.
        /// </summary>
        public static string DateFilters_Last14Days {
            get {
                return ResourceManager.GetString("DateFilters_Last14Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 24 Hours.
        /// </summary>
        public static string IssueRecentChange_LastDay {
            get {
                return ResourceManager.GetString("IssueRecentChange_LastDay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 3 Days.
        /// </summary>
        public static string IssueRecentChange_Last3Days {
            get {
                return ResourceManager.GetString("IssueRecentChange_Last3Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 7 Days.
        /// </summary>
        public static string IssueRecentChange_Last7Days {
            get {
                return ResourceManager.GetString("IssueRecentChange_Last7Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last 14 Days.
        /// </summary>
        public static string IssueRecentChange_Last14Days {
            get {
                return ResourceManager.GetString("IssueRecentChange_Last14Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Closed.
        /// </summary>
        public static string ProjectWorkflowStatusType_Closed {
            get {
                return ResourceManager.GetString("ProjectWorkflowStatusType_Closed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Started.
        /// </summary>
        public static string ProjectWorkflowStatusType_Opened {
            get {
                return ResourceManager.GetString("ProjectWorkflowStatusType_Opened", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Drafted.
        /// </summary>
        public static string ProjectWorkflowStatusType_Drafted {
            get {
                return ResourceManager.GetString("ProjectWorkflowStatusType_Drafted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Void.
        /// </summary>
        public static string ProjectWorkflowStatusType_Voided {
            get {
                return ResourceManager.GetString("ProjectWorkflowStatusType_Voided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In Progress.
        /// </summary>
        public static string workflow_status_in_progress {
            get {
                return ResourceManager.GetString("workflow_status_in_progress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Awaiting Response.
        /// </summary>
        public static string workflow_status_awaiting_response {
            get {
                return ResourceManager.GetString("workflow_status_awaiting_response", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In Review.
        /// </summary>
        public static string workflow_status_in_review {
            get {
                return ResourceManager.GetString("workflow_status_in_review", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On Hold.
        /// </summary>
        public static string workflow_status_on_hold {
            get {
                return ResourceManager.GetString("workflow_status_on_hold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scoping.
        /// </summary>
        public static string workflow_status_scoping {
            get {
                return ResourceManager.GetString("workflow_status_scoping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pricing.
        /// </summary>
        public static string workflow_status_pricing {
            get {
                return ResourceManager.GetString("workflow_status_pricing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Awaiting Review.
        /// </summary>
        public static string workflow_status_awaiting_review {
            get {
                return ResourceManager.GetString("workflow_status_awaiting_review", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rejected.
        /// </summary>
        public static string workflow_status_rejected {
            get {
                return ResourceManager.GetString("workflow_status_rejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initial Scoping.
        /// </summary>
        public static string workflow_status_initial_scoping {
            get {
                return ResourceManager.GetString("workflow_status_initial_scoping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initial Pricing.
        /// </summary>
        public static string workflow_status_initial_pricing {
            get {
                return ResourceManager.GetString("workflow_status_initial_pricing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initial Review.
        /// </summary>
        public static string workflow_status_initial_review {
            get {
                return ResourceManager.GetString("workflow_status_initial_review", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initial Approval.
        /// </summary>
        public static string workflow_status_initial_approval {
            get {
                return ResourceManager.GetString("workflow_status_initial_approval", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initial Rejection.
        /// </summary>
        public static string workflow_status_initial_rejection {
            get {
                return ResourceManager.GetString("workflow_status_initial_rejection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Official Documentation.
        /// </summary>
        public static string workflow_status_official_documentation {
            get {
                return ResourceManager.GetString("workflow_status_official_documentation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Final Review.
        /// </summary>
        public static string workflow_status_final_review {
            get {
                return ResourceManager.GetString("workflow_status_final_review", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Revise &amp; Resubmit.
        /// </summary>
        public static string workflow_status_revise___resubmit {
            get {
                return ResourceManager.GetString("workflow_status_revise_&_resubmit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Submitted.
        /// </summary>
        public static string workflow_status_submitted {
            get {
                return ResourceManager.GetString("workflow_status_submitted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed.
        /// </summary>
        public static string workflow_status_completed {
            get {
                return ResourceManager.GetString("workflow_status_completed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answered.
        /// </summary>
        public static string workflow_status_answered {
            get {
                return ResourceManager.GetString("workflow_status_answered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approved.
        /// </summary>
        public static string workflow_status_approved {
            get {
                return ResourceManager.GetString("workflow_status_approved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rejected &amp; Closed.
        /// </summary>
        public static string workflow_status_rejected___closed {
            get {
                return ResourceManager.GetString("workflow_status_rejected_&_closed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accepted.
        /// </summary>
        public static string workflow_status_accepted {
            get {
                return ResourceManager.GetString("workflow_status_accepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Corrections Noted.
        /// </summary>
        public static string workflow_status_corrections_noted {
            get {
                return ResourceManager.GetString("workflow_status_corrections_noted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft.
        /// </summary>
        public static string workflow_status_draft {
            get {
                return ResourceManager.GetString("workflow_status_draft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Void.
        /// </summary>
        public static string workflow_status_void {
            get {
                return ResourceManager.GetString("workflow_status_void", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export PDF.
        /// </summary>
        public static string workflow_export_pdf_title {
            get {
                return ResourceManager.GetString("workflow_export_pdf_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Excel.
        /// </summary>
        public static string workflow_export_xls_title {
            get {
                return ResourceManager.GetString("workflow_export_xls_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Would you like to give some feedback on this workflow?.
        /// </summary>
        public static string workflow_feedback_text {
            get {
                return ResourceManager.GetString("workflow_feedback_text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General.
        /// </summary>
        public static string WorkflowGroup_General {
            get {
                return ResourceManager.GetString("WorkflowGroup_General", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description.
        /// </summary>
        public static string WorkflowGroup_Description {
            get {
                return ResourceManager.GetString("WorkflowGroup_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string WorkflowGroup_Comments {
            get {
                return ResourceManager.GetString("WorkflowGroup_Comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Related Items.
        /// </summary>
        public static string WorkflowGroup_RelatedItems {
            get {
                return ResourceManager.GetString("WorkflowGroup_RelatedItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Information.
        /// </summary>
        public static string WorkflowGroup_AdditionalInformation {
            get {
                return ResourceManager.GetString("WorkflowGroup_AdditionalInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All comments.
        /// </summary>
        public static string comments_me {
            get {
                return ResourceManager.GetString("comments_me", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start a new comment or select &apos;@&apos; to mention project participants..
        /// </summary>
        public static string comments_instructions {
            get {
                return ResourceManager.GetString("comments_instructions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workflow Stage.
        /// </summary>
        public static string WorkflowGroupBy_StatusType {
            get {
                return ResourceManager.GetString("WorkflowGroupBy_StatusType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status.
        /// </summary>
        public static string WorkflowGroupBy_Status {
            get {
                return ResourceManager.GetString("WorkflowGroupBy_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Submitted By.
        /// </summary>
        public static string WorkflowGroupBy_CreatedBy {
            get {
                return ResourceManager.GetString("WorkflowGroupBy_CreatedBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Priority.
        /// </summary>
        public static string WorkflowGroupBy_Priority {
            get {
                return ResourceManager.GetString("WorkflowGroupBy_Priority", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Monday.
        /// </summary>
        public static string day_mon {
            get {
                return ResourceManager.GetString("day_mon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tuesday.
        /// </summary>
        public static string day_tues {
            get {
                return ResourceManager.GetString("day_tues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wednesday.
        /// </summary>
        public static string day_wed {
            get {
                return ResourceManager.GetString("day_wed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thursday.
        /// </summary>
        public static string day_thurs {
            get {
                return ResourceManager.GetString("day_thurs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Friday.
        /// </summary>
        public static string day_fri {
            get {
                return ResourceManager.GetString("day_fri", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saturday.
        /// </summary>
        public static string day_sat {
            get {
                return ResourceManager.GetString("day_sat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sunday.
        /// </summary>
        public static string day_sun {
            get {
                return ResourceManager.GetString("day_sun", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mon.
        /// </summary>
        public static string day_mon_short {
            get {
                return ResourceManager.GetString("day_mon_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tues.
        /// </summary>
        public static string day_tues_short {
            get {
                return ResourceManager.GetString("day_tues_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wed.
        /// </summary>
        public static string day_wed_short {
            get {
                return ResourceManager.GetString("day_wed_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thurs.
        /// </summary>
        public static string day_thurs_short {
            get {
                return ResourceManager.GetString("day_thurs_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fri.
        /// </summary>
        public static string day_fri_short {
            get {
                return ResourceManager.GetString("day_fri_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sat.
        /// </summary>
        public static string day_sat_short {
            get {
                return ResourceManager.GetString("day_sat_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sun.
        /// </summary>
        public static string day_sun_short {
            get {
                return ResourceManager.GetString("day_sun_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start.
        /// </summary>
        public static string ProjectDate_Start {
            get {
                return ResourceManager.GetString("ProjectDate_Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to End.
        /// </summary>
        public static string ProjectDate_End {
            get {
                return ResourceManager.GetString("ProjectDate_End", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ADD DAILY REPORT.
        /// </summary>
        public static string add_daily_report {
            get {
                return ResourceManager.GetString("add_daily_report", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General.
        /// </summary>
        public static string DailyReportGroup_Weather {
            get {
                return ResourceManager.GetString("DailyReportGroup_Weather", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce &amp; Equipment.
        /// </summary>
        public static string DailyReportGroup_Resources {
            get {
                return ResourceManager.GetString("DailyReportGroup_Resources", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Related Items.
        /// </summary>
        public static string DailyReportGroup_RelatedItems {
            get {
                return ResourceManager.GetString("DailyReportGroup_RelatedItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deliveries &amp; Visitors.
        /// </summary>
        public static string DailyReportGroup_Events {
            get {
                return ResourceManager.GetString("DailyReportGroup_Events", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observations &amp; Health &amp; Safety.
        /// </summary>
        public static string DailyReportGroup_Observations {
            get {
                return ResourceManager.GetString("DailyReportGroup_Observations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string DailyReportGroup_Comments {
            get {
                return ResourceManager.GetString("DailyReportGroup_Comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce.
        /// </summary>
        public static string DailyReportSection_Workforce {
            get {
                return ResourceManager.GetString("DailyReportSection_Workforce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equipment.
        /// </summary>
        public static string DailyReportSection_Equipment {
            get {
                return ResourceManager.GetString("DailyReportSection_Equipment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery.
        /// </summary>
        public static string DailyReportSection_Delivery {
            get {
                return ResourceManager.GetString("DailyReportSection_Delivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visitor.
        /// </summary>
        public static string DailyReportSection_Visitor {
            get {
                return ResourceManager.GetString("DailyReportSection_Visitor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Health &amp; Safety.
        /// </summary>
        public static string DailyReportSection_HealthSafety {
            get {
                return ResourceManager.GetString("DailyReportSection_HealthSafety", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observation.
        /// </summary>
        public static string DailyReportSection_Observations {
            get {
                return ResourceManager.GetString("DailyReportSection_Observations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce.
        /// </summary>
        public static string workforce {
            get {
                return ResourceManager.GetString("workforce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string workforce_any {
            get {
                return ResourceManager.GetString("workforce_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Workforce.
        /// </summary>
        public static string workforce_add {
            get {
                return ResourceManager.GetString("workforce_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another workfrce.
        /// </summary>
        public static string workforce_another_add {
            get {
                return ResourceManager.GetString("workforce_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce Entries.
        /// </summary>
        public static string workforce_section_title {
            get {
                return ResourceManager.GetString("workforce_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce Comments.
        /// </summary>
        public static string workforce_comments {
            get {
                return ResourceManager.GetString("workforce_comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labourer.
        /// </summary>
        public static string workforce_resource_name {
            get {
                return ResourceManager.GetString("workforce_resource_name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workforce.
        /// </summary>
        public static string workforce_resource_name_default {
            get {
                return ResourceManager.GetString("workforce_resource_name_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activity.
        /// </summary>
        public static string workforce_activity {
            get {
                return ResourceManager.GetString("workforce_activity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hours.
        /// </summary>
        public static string workforce_quantity {
            get {
                return ResourceManager.GetString("workforce_quantity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hr.
        /// </summary>
        public static string workforce_duration {
            get {
                return ResourceManager.GetString("workforce_duration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hrs.
        /// </summary>
        public static string workforce_hrs {
            get {
                return ResourceManager.GetString("workforce_hrs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string workforce_notes {
            get {
                return ResourceManager.GetString("workforce_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Total:.
        /// </summary>
        public static string workforce_total {
            get {
                return ResourceManager.GetString("workforce_total", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Hrs.
        /// </summary>
        public static string workforce_total_value {
            get {
                return ResourceManager.GetString("workforce_total_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} hr.
        /// </summary>
        public static string workforce_short_hour_format {
            get {
                return ResourceManager.GetString("workforce_short_hour_format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equipment.
        /// </summary>
        public static string equipment {
            get {
                return ResourceManager.GetString("equipment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string equipment_any {
            get {
                return ResourceManager.GetString("equipment_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Equipment.
        /// </summary>
        public static string equipment_add {
            get {
                return ResourceManager.GetString("equipment_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another equipment.
        /// </summary>
        public static string equipment_another_add {
            get {
                return ResourceManager.GetString("equipment_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equipment Entries.
        /// </summary>
        public static string equipment_section_title {
            get {
                return ResourceManager.GetString("equipment_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equipment Comments.
        /// </summary>
        public static string equipment_comments {
            get {
                return ResourceManager.GetString("equipment_comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource.
        /// </summary>
        public static string equipment_resource_name {
            get {
                return ResourceManager.GetString("equipment_resource_name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equipment.
        /// </summary>
        public static string equipment_resource_name_default {
            get {
                return ResourceManager.GetString("equipment_resource_name_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activity.
        /// </summary>
        public static string equipment_activity {
            get {
                return ResourceManager.GetString("equipment_activity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hours.
        /// </summary>
        public static string equipment_quantity {
            get {
                return ResourceManager.GetString("equipment_quantity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hr.
        /// </summary>
        public static string equipment_duration {
            get {
                return ResourceManager.GetString("equipment_duration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hrs.
        /// </summary>
        public static string equipment_hrs {
            get {
                return ResourceManager.GetString("equipment_hrs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string equipment_notes {
            get {
                return ResourceManager.GetString("equipment_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Total:.
        /// </summary>
        public static string equipment_total {
            get {
                return ResourceManager.GetString("equipment_total", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Hrs.
        /// </summary>
        public static string equipment_total_value {
            get {
                return ResourceManager.GetString("equipment_total_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} hr.
        /// </summary>
        public static string equipment_short_hour_format {
            get {
                return ResourceManager.GetString("equipment_short_hour_format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observations.
        /// </summary>
        public static string observations {
            get {
                return ResourceManager.GetString("observations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Observation.
        /// </summary>
        public static string observations_add {
            get {
                return ResourceManager.GetString("observations_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another observation.
        /// </summary>
        public static string observations_another_add {
            get {
                return ResourceManager.GetString("observations_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observations.
        /// </summary>
        public static string observations_section_title {
            get {
                return ResourceManager.GetString("observations_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string observations_any {
            get {
                return ResourceManager.GetString("observations_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observation.
        /// </summary>
        public static string observations_title_default {
            get {
                return ResourceManager.GetString("observations_title_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observation.
        /// </summary>
        public static string observations_title {
            get {
                return ResourceManager.GetString("observations_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string observations_notes {
            get {
                return ResourceManager.GetString("observations_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Health &amp; Safety.
        /// </summary>
        public static string health_safety {
            get {
                return ResourceManager.GetString("health_safety", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Health &amp; Safety.
        /// </summary>
        public static string health_safety_add {
            get {
                return ResourceManager.GetString("health_safety_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another health safety.
        /// </summary>
        public static string health_safety_another_add {
            get {
                return ResourceManager.GetString("health_safety_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Health &amp; Safety.
        /// </summary>
        public static string health_safety_section_title {
            get {
                return ResourceManager.GetString("health_safety_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string health_safety_any {
            get {
                return ResourceManager.GetString("health_safety_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Health &amp; Safety.
        /// </summary>
        public static string health_safety_title_default {
            get {
                return ResourceManager.GetString("health_safety_title_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Health &amp; Safety.
        /// </summary>
        public static string health_safety_title {
            get {
                return ResourceManager.GetString("health_safety_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string health_safety_notes {
            get {
                return ResourceManager.GetString("health_safety_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery.
        /// </summary>
        public static string delivery {
            get {
                return ResourceManager.GetString("delivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Delivery.
        /// </summary>
        public static string delivery_add {
            get {
                return ResourceManager.GetString("delivery_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another delivery.
        /// </summary>
        public static string delivery_another_add {
            get {
                return ResourceManager.GetString("delivery_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery.
        /// </summary>
        public static string delivery_section_title {
            get {
                return ResourceManager.GetString("delivery_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string delivery_any {
            get {
                return ResourceManager.GetString("delivery_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery.
        /// </summary>
        public static string delivery_title_default {
            get {
                return ResourceManager.GetString("delivery_title_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to From.
        /// </summary>
        public static string delivery_from {
            get {
                return ResourceManager.GetString("delivery_from", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time.
        /// </summary>
        public static string delivery_time {
            get {
                return ResourceManager.GetString("delivery_time", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tracking #.
        /// </summary>
        public static string delivery_tracking_number {
            get {
                return ResourceManager.GetString("delivery_tracking_number", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description.
        /// </summary>
        public static string delivery_content {
            get {
                return ResourceManager.GetString("delivery_content", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string delivery_notes {
            get {
                return ResourceManager.GetString("delivery_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to From.
        /// </summary>
        public static string delivery_from_placeholder {
            get {
                return ResourceManager.GetString("delivery_from_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arrival Time.
        /// </summary>
        public static string delivery_time_placeholder {
            get {
                return ResourceManager.GetString("delivery_time_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tracking #.
        /// </summary>
        public static string delivery_tracking_number_placeholder {
            get {
                return ResourceManager.GetString("delivery_tracking_number_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Content.
        /// </summary>
        public static string delivery_content_placeholder {
            get {
                return ResourceManager.GetString("delivery_content_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time.
        /// </summary>
        public static string delivery_time_mobile {
            get {
                return ResourceManager.GetString("delivery_time_mobile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tracking #.
        /// </summary>
        public static string delivery_tracking_number_mobile {
            get {
                return ResourceManager.GetString("delivery_tracking_number_mobile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Content.
        /// </summary>
        public static string delivery_content_mobile {
            get {
                return ResourceManager.GetString("delivery_content_mobile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visitors.
        /// </summary>
        public static string visitors {
            get {
                return ResourceManager.GetString("visitors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type it.
        /// </summary>
        public static string visitors_any {
            get {
                return ResourceManager.GetString("visitors_any", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Visitor.
        /// </summary>
        public static string visitors_add {
            get {
                return ResourceManager.GetString("visitors_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add another visiotr.
        /// </summary>
        public static string visitors_another_add {
            get {
                return ResourceManager.GetString("visitors_another_add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visitors.
        /// </summary>
        public static string visitors_section_title {
            get {
                return ResourceManager.GetString("visitors_section_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visitors Comments.
        /// </summary>
        public static string visitors_comments {
            get {
                return ResourceManager.GetString("visitors_comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visitors.
        /// </summary>
        public static string visitors_resource_name_default {
            get {
                return ResourceManager.GetString("visitors_resource_name_default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string visitors_name {
            get {
                return ResourceManager.GetString("visitors_name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arrival.
        /// </summary>
        public static string visitors_arrival {
            get {
                return ResourceManager.GetString("visitors_arrival", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Departure.
        /// </summary>
        public static string visitors_departure {
            get {
                return ResourceManager.GetString("visitors_departure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string visitors_notes {
            get {
                return ResourceManager.GetString("visitors_notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string visitors_name_placeholder {
            get {
                return ResourceManager.GetString("visitors_name_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arrival Time.
        /// </summary>
        public static string visitors_arrival_placeholder {
            get {
                return ResourceManager.GetString("visitors_arrival_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Departure Time.
        /// </summary>
        public static string visitors_departure_placeholder {
            get {
                return ResourceManager.GetString("visitors_departure_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arrival.
        /// </summary>
        public static string visitors_arrival_mobile {
            get {
                return ResourceManager.GetString("visitors_arrival_mobile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Departure.
        /// </summary>
        public static string visitors_departure_mobile {
            get {
                return ResourceManager.GetString("visitors_departure_mobile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string none {
            get {
                return ResourceManager.GetString("none", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approve.
        /// </summary>
        public static string approve {
            get {
                return ResourceManager.GetString("approve", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reject.
        /// </summary>
        public static string reject {
            get {
                return ResourceManager.GetString("reject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Commit.
        /// </summary>
        public static string commit {
            get {
                return ResourceManager.GetString("commit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 0600.
        /// </summary>
        public static string weather_time_0600 {
            get {
                return ResourceManager.GetString("weather_time_0600", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 0900.
        /// </summary>
        public static string weather_time_0900 {
            get {
                return ResourceManager.GetString("weather_time_0900", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1200.
        /// </summary>
        public static string weather_time_1200 {
            get {
                return ResourceManager.GetString("weather_time_1200", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1500.
        /// </summary>
        public static string weather_time_1500 {
            get {
                return ResourceManager.GetString("weather_time_1500", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1800.
        /// </summary>
        public static string weather_time_1800 {
            get {
                return ResourceManager.GetString("weather_time_1800", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2100.
        /// </summary>
        public static string weather_time_2100 {
            get {
                return ResourceManager.GetString("weather_time_2100", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temperature.
        /// </summary>
        public static string weather_temperature {
            get {
                return ResourceManager.GetString("weather_temperature", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Low.
        /// </summary>
        public static string weather_temperature_low {
            get {
                return ResourceManager.GetString("weather_temperature_low", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High.
        /// </summary>
        public static string weather_temperature_high {
            get {
                return ResourceManager.GetString("weather_temperature_high", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F}°F.
        /// </summary>
        public static string weather_temperature_format_imperial {
            get {
                return ResourceManager.GetString("weather_temperature_format_imperial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F}°C.
        /// </summary>
        public static string weather_temperature_format_metric {
            get {
                return ResourceManager.GetString("weather_temperature_format_metric", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Precipitation.
        /// </summary>
        public static string weather_precipitation {
            get {
                return ResourceManager.GetString("weather_precipitation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F} in.
        /// </summary>
        public static string weather_precipitation_format_imperial {
            get {
                return ResourceManager.GetString("weather_precipitation_format_imperial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F} mm.
        /// </summary>
        public static string weather_precipitation_format_metric {
            get {
                return ResourceManager.GetString("weather_precipitation_format_metric", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Humidity.
        /// </summary>
        public static string weather_humidity {
            get {
                return ResourceManager.GetString("weather_humidity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F}%.
        /// </summary>
        public static string weather_humidity_format {
            get {
                return ResourceManager.GetString("weather_humidity_format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wind.
        /// </summary>
        public static string weather_wind {
            get {
                return ResourceManager.GetString("weather_wind", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Avg..
        /// </summary>
        public static string weather_wind_avg {
            get {
                return ResourceManager.GetString("weather_wind_avg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gust.
        /// </summary>
        public static string weather_wind_gust {
            get {
                return ResourceManager.GetString("weather_wind_gust", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F}mph.
        /// </summary>
        public static string weather_wind_speed_format_imperial {
            get {
                return ResourceManager.GetString("weather_wind_speed_format_imperial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0:0F}kph.
        /// </summary>
        public static string weather_wind_speed_format_metric {
            get {
                return ResourceManager.GetString("weather_wind_speed_format_metric", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Drizzle.
        /// </summary>
        public static string weather_condition_drizzle {
            get {
                return ResourceManager.GetString("weather_condition_drizzle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rain.
        /// </summary>
        public static string weather_condition_rain {
            get {
                return ResourceManager.GetString("weather_condition_rain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Heavy Rain.
        /// </summary>
        public static string weather_condition_heavy_rain {
            get {
                return ResourceManager.GetString("weather_condition_heavy_rain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mixed Rainfall.
        /// </summary>
        public static string weather_condition_mixed_rainfall {
            get {
                return ResourceManager.GetString("weather_condition_mixed_rainfall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Showers.
        /// </summary>
        public static string weather_condition_showers {
            get {
                return ResourceManager.GetString("weather_condition_showers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scattered Showers.
        /// </summary>
        public static string weather_condition_scattered_showers {
            get {
                return ResourceManager.GetString("weather_condition_scattered_showers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Freezing Rain.
        /// </summary>
        public static string weather_condition_freezing_rain {
            get {
                return ResourceManager.GetString("weather_condition_freezing_rain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hurricane.
        /// </summary>
        public static string weather_condition_hurricane {
            get {
                return ResourceManager.GetString("weather_condition_hurricane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Isolated Thunderstorms.
        /// </summary>
        public static string weather_condition_isolated_thunderstorms {
            get {
                return ResourceManager.GetString("weather_condition_isolated_thunderstorms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Isolated Thunderstorm.
        /// </summary>
        public static string weather_condition_isolated_thunderstorm {
            get {
                return ResourceManager.GetString("weather_condition_isolated_thunderstorm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Severe Thunderstorms.
        /// </summary>
        public static string weather_condition_severe_thunderstorms {
            get {
                return ResourceManager.GetString("weather_condition_severe_thunderstorms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Severe Thunderstorm.
        /// </summary>
        public static string weather_condition_severe_thunderstorm {
            get {
                return ResourceManager.GetString("weather_condition_severe_thunderstorm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thunderstorms.
        /// </summary>
        public static string weather_condition_thunderstorms {
            get {
                return ResourceManager.GetString("weather_condition_thunderstorms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thunderstorm.
        /// </summary>
        public static string weather_condition_thunderstorm {
            get {
                return ResourceManager.GetString("weather_condition_thunderstorm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tropical Storms.
        /// </summary>
        public static string weather_condition_tropical_storms {
            get {
                return ResourceManager.GetString("weather_condition_tropical_storms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tropical Storm.
        /// </summary>
        public static string weather_condition_tropical_storm {
            get {
                return ResourceManager.GetString("weather_condition_tropical_storm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scattered Thunderstorms.
        /// </summary>
        public static string weather_condition_scattered_thunderstorms {
            get {
                return ResourceManager.GetString("weather_condition_scattered_thunderstorms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scattered Thunderstorm.
        /// </summary>
        public static string weather_condition_scattered_thunderstorm {
            get {
                return ResourceManager.GetString("weather_condition_scattered_thunderstorm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Snow.
        /// </summary>
        public static string weather_condition_snow {
            get {
                return ResourceManager.GetString("weather_condition_snow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Heavy Snow.
        /// </summary>
        public static string weather_condition_heavy_snow {
            get {
                return ResourceManager.GetString("weather_condition_heavy_snow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Blizzard.
        /// </summary>
        public static string weather_condition_blizzard {
            get {
                return ResourceManager.GetString("weather_condition_blizzard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Snow Showers.
        /// </summary>
        public static string weather_condition_snow_showers {
            get {
                return ResourceManager.GetString("weather_condition_snow_showers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scattered Snow Showers.
        /// </summary>
        public static string weather_condition_scattered_snow_showers {
            get {
                return ResourceManager.GetString("weather_condition_scattered_snow_showers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Blowing Snow.
        /// </summary>
        public static string weather_condition_blowing_snow {
            get {
                return ResourceManager.GetString("weather_condition_blowing_snow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mixed Rain and Snow.
        /// </summary>
        public static string weather_condition_mixed_rain_and_snow {
            get {
                return ResourceManager.GetString("weather_condition_mixed_rain_and_snow", resourceCulture);
            }
        }
    }
}
