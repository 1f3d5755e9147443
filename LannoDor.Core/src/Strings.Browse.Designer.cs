namespace LannoDor.Core {
    public partial class Strings {
        
        public static string type_to_search_short {
            get {
                return ResourceManager.GetString("type_to_search_short", resourceCulture);
            }
        }
        
        public static string search_results_count_suffix {
            get {
                return ResourceManager.GetString("search_results_count_suffix", resourceCulture);
            }
        }
        
        public static string search_results_count_suffix_plural {
            get {
                return ResourceManager.GetString("search_results_count_suffix_plural", resourceCulture);
            }
        }
        
        public static string searching {
            get {
                return ResourceManager.GetString("searching", resourceCulture);
            }
        }
        
        public static string folder {
            get {
                return ResourceManager.GetString("folder", resourceCulture);
            }
        }
        
        public static string folder_plural {
            get {
                return ResourceManager.GetString("folder_plural", resourceCulture);
            }
        }
        
        public static string file {
            get {
                return ResourceManager.GetString("file", resourceCulture);
            }
        }
        
        public static string file_plural {
            get {
                return ResourceManager.GetString("file_plural", resourceCulture);
            }
        }
        
        public static string ProjectRole_Owner {
            get {
                return ResourceManager.GetString("ProjectRole_Owner", resourceCulture);
            }
        }
        
        public static string ProjectRole_Collaborator {
            get {
                return ResourceManager.GetString("ProjectRole_Collaborator", resourceCulture);
            }
        }
        
        public static string ProjectRole_RestrictedCollaborator {
            get {
                return ResourceManager.GetString("ProjectRole_RestrictedCollaborator", resourceCulture);
            }
        }
        
        public static string ProjectRole_PowerCollaborator {
            get {
                return ResourceManager.GetString("ProjectRole_PowerCollaborator", resourceCulture);
            }
        }
        
        public static string ProjectRole_Administrator {
            get {
                return ResourceManager.GetString("ProjectRole_Administrator", resourceCulture);
            }
        }
        
        public static string ProjectRole_Reviewer {
            get {
                return ResourceManager.GetString("ProjectRole_Reviewer", resourceCulture);
            }
        }
        
        public static string ProjectRole_Viewer {
            get {
                return ResourceManager.GetString("ProjectRole_Viewer", resourceCulture);
            }
        }
        
        public static string progress_loading {
            get {
                return ResourceManager.GetString("progress_loading", resourceCulture);
            }
        }
        
        public static string progress_loading_project_initial {
            get {
                return ResourceManager.GetString("progress_loading_project_initial", resourceCulture);
            }
        }
        
        public static string progress_loading_folder_layer {
            get {
                return ResourceManager.GetString("progress_loading_folder_layer", resourceCulture);
            }
        }
        
        public static string back {
            get {
                return ResourceManager.GetString("back", resourceCulture);
            }
        }
        
        public static string next {
            get {
                return ResourceManager.GetString("next", resourceCulture);
            }
        }
        
        public static string documentinfo_version_name {
            get {
                return ResourceManager.GetString("documentinfo_version_name", resourceCulture);
            }
        }
        
        public static string documentinfo_version_date {
            get {
                return ResourceManager.GetString("documentinfo_version_date", resourceCulture);
            }
        }
        
        public static string documentinfo_current_page {
            get {
                return ResourceManager.GetString("documentinfo_current_page", resourceCulture);
            }
        }
        
        public static string documentinfo_path {
            get {
                return ResourceManager.GetString("documentinfo_path", resourceCulture);
            }
        }
        
        public static string documentinfo_current_page_format {
            get {
                return ResourceManager.GetString("documentinfo_current_page_format", resourceCulture);
            }
        }
        
        public static string documentinfo_description {
            get {
                return ResourceManager.GetString("documentinfo_description", resourceCulture);
            }
        }
        
        public static string documentinfo_tags {
            get {
                return ResourceManager.GetString("documentinfo_tags", resourceCulture);
            }
        }
        
        public static string documentinfo_title {
            get {
                return ResourceManager.GetString("documentinfo_title", resourceCulture);
            }
        }
        
        public static string documentrevisions_title {
            get {
                return ResourceManager.GetString("documentrevisions_title", resourceCulture);
            }
        }
        
        public static string documentrevisions_title_format {
            get {
                return ResourceManager.GetString("documentrevisions_title_format", resourceCulture);
            }
        }
        
        public static string documentrevisions_currentrevision {
            get {
                return ResourceManager.GetString("documentrevisions_currentrevision", resourceCulture);
            }
        }
        
        public static string documentrevisions_not_currentrevision {
            get {
                return ResourceManager.GetString("documentrevisions_not_currentrevision", resourceCulture);
            }
        }
        
        public static string document_view_revisions {
            get {
                return ResourceManager.GetString("document_view_revisions", resourceCulture);
            }
        }
        
        public static string file_revision_text {
            get {
                return ResourceManager.GetString("file_revision_text", resourceCulture);
            }
        }
        
        public static string file_revision_text_plural {
            get {
                return ResourceManager.GetString("file_revision_text_plural", resourceCulture);
            }
        }
        
        public static string navigationmenu_daily_reports {
            get {
                return ResourceManager.GetString("navigationmenu_daily_reports", resourceCulture);
            }
        }
        
        public static string navigationmenu_workflows {
            get {
                return ResourceManager.GetString("navigationmenu_workflows", resourceCulture);
            }
        }
        
        public static string navigationmenu_files {
            get {
                return ResourceManager.GetString("navigationmenu_files", resourceCulture);
            }
        }
        
        public static string navigationmenu_recentlyviewed {
            get {
                return ResourceManager.GetString("navigationmenu_recentlyviewed", resourceCulture);
            }
        }
        
        public static string navigationmenu_favorites {
            get {
                return ResourceManager.GetString("navigationmenu_favorites", resourceCulture);
            }
        }
        
        public static string navigationmenu_offline {
            get {
                return ResourceManager.GetString("navigationmenu_offline", resourceCulture);
            }
        }
        
        public static string navigationmenu_project_settings {
            get {
                return ResourceManager.GetString("navigationmenu_project_settings", resourceCulture);
            }
        }
        
        public static string navigationmenu_stack_assist {
            get {
                return ResourceManager.GetString("navigationmenu_stack_assist", resourceCulture);
            }
        }
        
        public static string navigationmenu_warn_slow_application_title {
            get {
                return ResourceManager.GetString("navigationmenu_warn_slow_application_title", resourceCulture);
            }
        }
        
        public static string navigationmenu_warn_slow_application_message {
            get {
                return ResourceManager.GetString("navigationmenu_warn_slow_application_message", resourceCulture);
            }
        }
        
        public static string rfi_localized_title {
            get {
                return ResourceManager.GetString("rfi_localized_title", resourceCulture);
            }
        }
        
        public static string pco_localized_title {
            get {
                return ResourceManager.GetString("pco_localized_title", resourceCulture);
            }
        }
        
        public static string co_localized_title {
            get {
                return ResourceManager.GetString("co_localized_title", resourceCulture);
            }
        }
        
        public static string shop_drawing_localized_title {
            get {
                return ResourceManager.GetString("shop_drawing_localized_title", resourceCulture);
            }
        }
        
        public static string submittal_localized_title {
            get {
                return ResourceManager.GetString("submittal_localized_title", resourceCulture);
            }
        }
        
        public static string task_localized_title {
            get {
                return ResourceManager.GetString("task_localized_title", resourceCulture);
            }
        }
        
        public static string rfi_localized_title_singular {
            get {
                return ResourceManager.GetString("rfi_localized_title_singular", resourceCulture);
            }
        }
        
        public static string pco_localized_title_singular {
            get {
                return ResourceManager.GetString("pco_localized_title_singular", resourceCulture);
            }
        }
        
        public static string co_localized_title_singular {
            get {
                return ResourceManager.GetString("co_localized_title_singular", resourceCulture);
            }
        }
        
        public static string shop_drawing_localized_title_singular {
            get {
                return ResourceManager.GetString("shop_drawing_localized_title_singular", resourceCulture);
            }
        }
        
        public static string submittal_localized_title_singular {
            get {
                return ResourceManager.GetString("submittal_localized_title_singular", resourceCulture);
            }
        }
        
        public static string task_localized_title_singular {
            get {
                return ResourceManager.GetString("task_localized_title_singular", resourceCulture);
            }
        }
        
        public static string icon_workflow_rfi {
            get {
                return ResourceManager.GetString("icon_workflow_rfi", resourceCulture);
            }
        }
        
        public static string icon_workflow_pco {
            get {
                return ResourceManager.GetString("icon_workflow_pco", resourceCulture);
            }
        }
        
        public static string icon_workflow_co {
            get {
                return ResourceManager.GetString("icon_workflow_co", resourceCulture);
            }
        }
        
        public static string icon_workflow_shop_drawing {
            get {
                return ResourceManager.GetString("icon_workflow_shop_drawing", resourceCulture);
            }
        }
        
        public static string icon_workflow_submittal {
            get {
                return ResourceManager.GetString("icon_workflow_submittal", resourceCulture);
            }
        }
        
        public static string icon_workflow_task {
            get {
                return ResourceManager.GetString("icon_workflow_task", resourceCulture);
            }
        }
        
        public static string daily_report_create_daily_report_title {
            get {
                return ResourceManager.GetString("daily_report_create_daily_report_title", resourceCulture);
            }
        }
        
        public static string daily_report_create_daily_report_btn_create {
            get {
                return ResourceManager.GetString("daily_report_create_daily_report_btn_create", resourceCulture);
            }
        }
        
        public static string daily_report_create_or_edit_daily_report_btn_cancel {
            get {
                return ResourceManager.GetString("daily_report_create_or_edit_daily_report_btn_cancel", resourceCulture);
            }
        }
        
        public static string daily_report_report_date {
            get {
                return ResourceManager.GetString("daily_report_report_date", resourceCulture);
            }
        }
        
        public static string daily_report_reporter {
            get {
                return ResourceManager.GetString("daily_report_reporter", resourceCulture);
            }
        }
        
        public static string daily_report_reviewer {
            get {
                return ResourceManager.GetString("daily_report_reviewer", resourceCulture);
            }
        }
        
        public static string daily_report_daily_report_status {
            get {
                return ResourceManager.GetString("daily_report_daily_report_status", resourceCulture);
            }
        }
        
        public static string daily_report_create_or_edit_daily_report_warning {
            get {
                return ResourceManager.GetString("daily_report_create_or_edit_daily_report_warning", resourceCulture);
            }
        }
        
        public static string daily_report_create_or_edit_daily_report_copy_data_from {
            get {
                return ResourceManager.GetString("daily_report_create_or_edit_daily_report_copy_data_from", resourceCulture);
            }
        }
        
        public static string daily_report_create_or_edit_daily_report_copy_data_note_text {
            get {
                return ResourceManager.GetString("daily_report_create_or_edit_daily_report_copy_data_note_text", resourceCulture);
            }
        }
        
        public static string daily_report_create_or_edit_daily_report_default_dropdown_text {
            get {
                return ResourceManager.GetString("daily_report_create_or_edit_daily_report_default_dropdown_text", resourceCulture);
            }
        }
        
        public static string daily_report_empty_display {
            get {
                return ResourceManager.GetString("daily_report_empty_display", resourceCulture);
            }
        }
        
        public static string daily_report_jump_to {
            get {
                return ResourceManager.GetString("daily_report_jump_to", resourceCulture);
            }
        }
        
        public static string offline_dialog_title {
            get {
                return ResourceManager.GetString("offline_dialog_title", resourceCulture);
            }
        }
        
        public static string offline_dialog_message {
            get {
                return ResourceManager.GetString("offline_dialog_message", resourceCulture);
            }
        }
        
        public static string offline_dialog_low_space {
            get {
                return ResourceManager.GetString("offline_dialog_low_space", resourceCulture);
            }
        }
        
        public static string offline_dialog_error_no_connection {
            get {
                return ResourceManager.GetString("offline_dialog_error_no_connection", resourceCulture);
            }
        }
        
        public static string yes {
            get {
                return ResourceManager.GetString("yes", resourceCulture);
            }
        }
        
        public static string no {
            get {
                return ResourceManager.GetString("no", resourceCulture);
            }
        }
        
        public static string ok {
            get {
                return ResourceManager.GetString("ok", resourceCulture);
            }
        }
        
        public static string submit {
            get {
                return ResourceManager.GetString("submit", resourceCulture);
            }
        }
        
        public static string undo {
            get {
                return ResourceManager.GetString("undo", resourceCulture);
            }
        }
        
        public static string redo {
            get {
                return ResourceManager.GetString("redo", resourceCulture);
            }
        }
        
        public static string delete {
            get {
                return ResourceManager.GetString("delete", resourceCulture);
            }
        }
        
        public static string cancel {
            get {
                return ResourceManager.GetString("cancel", resourceCulture);
            }
        }
        
        public static string select {
            get {
                return ResourceManager.GetString("select", resourceCulture);
            }
        }
        
        public static string retry {
            get {
                return ResourceManager.GetString("retry", resourceCulture);
            }
        }
        
        public static string close {
            get {
                return ResourceManager.GetString("close", resourceCulture);
            }
        }
        
        public static string today {
            get {
                return ResourceManager.GetString("today", resourceCulture);
            }
        }
        
        public static string search {
            get {
                return ResourceManager.GetString("search", resourceCulture);
            }
        }
        
        public static string cancel_search {
            get {
                return ResourceManager.GetString("cancel_search", resourceCulture);
            }
        }
        
        public static string export {
            get {
                return ResourceManager.GetString("export", resourceCulture);
            }
        }
        
        public static string search_results {
            get {
                return ResourceManager.GetString("search_results", resourceCulture);
            }
        }
        
        public static string share {
            get {
                return ResourceManager.GetString("share", resourceCulture);
            }
        }
        
        public static string connection_problem {
            get {
                return ResourceManager.GetString("connection_problem", resourceCulture);
            }
        }
        
        public static string bytes {
            get {
                return ResourceManager.GetString("bytes", resourceCulture);
            }
        }
        
        public static string KB {
            get {
                return ResourceManager.GetString("KB", resourceCulture);
            }
        }
        
        public static string MB {
            get {
                return ResourceManager.GetString("MB", resourceCulture);
            }
        }
        
        public static string GB {
            get {
                return ResourceManager.GetString("GB", resourceCulture);
            }
        }
        
        public static string TB {
            get {
                return ResourceManager.GetString("TB", resourceCulture);
            }
        }
        
        public static string PB {
            get {
                return ResourceManager.GetString("PB", resourceCulture);
            }
        }
        
        public static string EB {
            get {
                return ResourceManager.GetString("EB", resourceCulture);
            }
        }
        
        public static string ZB {
            get {
                return ResourceManager.GetString("ZB", resourceCulture);
            }
        }
        
        public static string YB {
            get {
                return ResourceManager.GetString("YB", resourceCulture);
            }
        }
        
        public static string items_count {
            get {
                return ResourceManager.GetString("items_count", resourceCulture);
            }
        }
        
        public static string current_set {
            get {
                return ResourceManager.GetString("current_set", resourceCulture);
            }
        }
        
        public static string offline_items_title {
            get {
                return ResourceManager.GetString("offline_items_title", resourceCulture);
            }
        }
        
        public static string calculating {
            get {
                return ResourceManager.GetString("calculating", resourceCulture);
            }
        }
        
        public static string x_item {
            get {
                return ResourceManager.GetString("x_item", resourceCulture);
            }
        }
        
        public static string x_item_plural {
            get {
                return ResourceManager.GetString("x_item_plural", resourceCulture);
            }
        }
        
        public static string document_access_page_title {
            get {
                return ResourceManager.GetString("document_access_page_title", resourceCulture);
            }
        }
        
        public static string document_access_page_placeholder {
            get {
                return ResourceManager.GetString("document_access_page_placeholder", resourceCulture);
            }
        }
        
        public static string document_access_page_error_title {
            get {
                return ResourceManager.GetString("document_access_page_error_title", resourceCulture);
            }
        }
        
        public static string document_access_page_error {
            get {
                return ResourceManager.GetString("document_access_page_error", resourceCulture);
            }
        }
        
        public static string multiselection_no_item_selected {
            get {
                return ResourceManager.GetString("multiselection_no_item_selected", resourceCulture);
            }
        }
        
        public static string multiselection_saveforoffline {
            get {
                return ResourceManager.GetString("multiselection_saveforoffline", resourceCulture);
            }
        }
        
        public static string multiselection_removefromoffline {
            get {
                return ResourceManager.GetString("multiselection_removefromoffline", resourceCulture);
            }
        }
        
        public static string multiselection_x_item_selected {
            get {
                return ResourceManager.GetString("multiselection_x_item_selected", resourceCulture);
            }
        }
        
        public static string multiselection_x_item_selected_plural {
            get {
                return ResourceManager.GetString("multiselection_x_item_selected_plural", resourceCulture);
            }
        }
        
        public static string multiselection_x_photo_selected {
            get {
                return ResourceManager.GetString("multiselection_x_photo_selected", resourceCulture);
            }
        }
        
        public static string multiselection_x_photo_selected_plural {
            get {
                return ResourceManager.GetString("multiselection_x_photo_selected_plural", resourceCulture);
            }
        }
        
        public static string multiselection_the_selected_item {
            get {
                return ResourceManager.GetString("multiselection_the_selected_item", resourceCulture);
            }
        }
        
        public static string multiselection_the_selected_items {
            get {
                return ResourceManager.GetString("multiselection_the_selected_items", resourceCulture);
            }
        }
        
        public static string multiselection_item_already_offline {
            get {
                return ResourceManager.GetString("multiselection_item_already_offline", resourceCulture);
            }
        }
        
        public static string multiselection_items_already_offline {
            get {
                return ResourceManager.GetString("multiselection_items_already_offline", resourceCulture);
            }
        }
        
        public static string multiselection_select_all {
            get {
                return ResourceManager.GetString("multiselection_select_all", resourceCulture);
            }
        }
        
        public static string multiselection_unselect_all {
            get {
                return ResourceManager.GetString("multiselection_unselect_all", resourceCulture);
            }
        }
        
        public static string multiselection_download {
            get {
                return ResourceManager.GetString("multiselection_download", resourceCulture);
            }
        }
        
        public static string multiselection_sharealink {
            get {
                return ResourceManager.GetString("multiselection_sharealink", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_project {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_project", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_folder {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_folder", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_document {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_document", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_revision {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_revision", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_version {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_version", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_issue_date {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_issue_date", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_title {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_title", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_description {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_description", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_tags {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_tags", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_hasmarkups {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_hasmarkups", resourceCulture);
            }
        }
        
        public static string multiselection_export_list_csv_header_keywords {
            get {
                return ResourceManager.GetString("multiselection_export_list_csv_header_keywords", resourceCulture);
            }
        }
        
        public static string file_list_export_title {
            get {
                return ResourceManager.GetString("file_list_export_title", resourceCulture);
            }
        }
        
        public static string share_file_list_subject {
            get {
                return ResourceManager.GetString("share_file_list_subject", resourceCulture);
            }
        }
        
        public static string share_file_list_body {
            get {
                return ResourceManager.GetString("share_file_list_body", resourceCulture);
            }
        }
        
        public static string download_dialog_title {
            get {
                return ResourceManager.GetString("download_dialog_title", resourceCulture);
            }
        }
        
        public static string download_dialog_subtitle {
            get {
                return ResourceManager.GetString("download_dialog_subtitle", resourceCulture);
            }
        }
        
        public static string download_dialog_error_no_connection {
            get {
                return ResourceManager.GetString("download_dialog_error_no_connection", resourceCulture);
            }
        }
        
        public static string download_dialog_email_sent {
            get {
                return ResourceManager.GetString("download_dialog_email_sent", resourceCulture);
            }
        }
        
        public static string download_dialog_error {
            get {
                return ResourceManager.GetString("download_dialog_error", resourceCulture);
            }
        }
        
        public static string download_mailfullsheetbody {
            get {
                return ResourceManager.GetString("download_mailfullsheetbody", resourceCulture);
            }
        }
        
        public static string sharealink_dialog_title {
            get {
                return ResourceManager.GetString("sharealink_dialog_title", resourceCulture);
            }
        }
        
        public static string sharealink_dialog_subtitle {
            get {
                return ResourceManager.GetString("sharealink_dialog_subtitle", resourceCulture);
            }
        }
        
        public static string sharealink_dialog_error_no_connection {
            get {
                return ResourceManager.GetString("sharealink_dialog_error_no_connection", resourceCulture);
            }
        }
        
        public static string sharealink_dialog_error {
            get {
                return ResourceManager.GetString("sharealink_dialog_error", resourceCulture);
            }
        }
        
        public static string documentviewer_offline_message {
            get {
                return ResourceManager.GetString("documentviewer_offline_message", resourceCulture);
            }
        }
        
        public static string x_folder {
            get {
                return ResourceManager.GetString("x_folder", resourceCulture);
            }
        }
        
        public static string x_folder_plural {
            get {
                return ResourceManager.GetString("x_folder_plural", resourceCulture);
            }
        }
        
        public static string x_document {
            get {
                return ResourceManager.GetString("x_document", resourceCulture);
            }
        }
        
        public static string x_document_plural {
            get {
                return ResourceManager.GetString("x_document_plural", resourceCulture);
            }
        }
        
        public static string issue_filter_header_clearall {
            get {
                return ResourceManager.GetString("issue_filter_header_clearall", resourceCulture);
            }
        }
        
        public static string issue_filter_header_general {
            get {
                return ResourceManager.GetString("issue_filter_header_general", resourceCulture);
            }
        }
        
        public static string issue_filter_header_recentchanges {
            get {
                return ResourceManager.GetString("issue_filter_header_recentchanges", resourceCulture);
            }
        }
        
        public static string issue_filter_header_status {
            get {
                return ResourceManager.GetString("issue_filter_header_status", resourceCulture);
            }
        }
        
        public static string issue_filter_header_lists {
            get {
                return ResourceManager.GetString("issue_filter_header_lists", resourceCulture);
            }
        }
        
        public static string issue_filter_header_assignees {
            get {
                return ResourceManager.GetString("issue_filter_header_assignees", resourceCulture);
            }
        }
        
        public static string issue_filter_header_categories {
            get {
                return ResourceManager.GetString("issue_filter_header_categories", resourceCulture);
            }
        }
        
        public static string issue_filter_header_priorities {
            get {
                return ResourceManager.GetString("issue_filter_header_priorities", resourceCulture);
            }
        }
        
        public static string issue_filter_header_locations {
            get {
                return ResourceManager.GetString("issue_filter_header_locations", resourceCulture);
            }
        }
        
        public static string filter_header_title {
            get {
                return ResourceManager.GetString("filter_header_title", resourceCulture);
            }
        }
        
        public static string filter_header_clearall {
            get {
                return ResourceManager.GetString("filter_header_clearall", resourceCulture);
            }
        }
        
        public static string filter_header_tags {
            get {
                return ResourceManager.GetString("filter_header_tags", resourceCulture);
            }
        }
        
        public static string filter_header_versions {
            get {
                return ResourceManager.GetString("filter_header_versions", resourceCulture);
            }
        }
        
        public static string filter_header_annotations {
            get {
                return ResourceManager.GetString("filter_header_annotations", resourceCulture);
            }
        }
        
        public static string filter_annotations_my {
            get {
                return ResourceManager.GetString("filter_annotations_my", resourceCulture);
            }
        }
        
        public static string filter_annotations_did_not {
            get {
                return ResourceManager.GetString("filter_annotations_did_not", resourceCulture);
            }
        }
        
        public static string filter_annotations_public {
            get {
                return ResourceManager.GetString("filter_annotations_public", resourceCulture);
            }
        }
        
        public static string filter_annotations_shared {
            get {
                return ResourceManager.GetString("filter_annotations_shared", resourceCulture);
            }
        }
        
        public static string loading_please_wait {
            get {
                return ResourceManager.GetString("loading_please_wait", resourceCulture);
            }
        }
        
        public static string loading_calculating_required_space {
            get {
                return ResourceManager.GetString("loading_calculating_required_space", resourceCulture);
            }
        }
        
        public static string loading_preparing_for_download {
            get {
                return ResourceManager.GetString("loading_preparing_for_download", resourceCulture);
            }
        }
        
        public static string hyperlink_popup_button {
            get {
                return ResourceManager.GetString("hyperlink_popup_button", resourceCulture);
            }
        }
        
        public static string recently_viewed_title {
            get {
                return ResourceManager.GetString("recently_viewed_title", resourceCulture);
            }
        }
        
        public static string favorite {
            get {
                return ResourceManager.GetString("favorite", resourceCulture);
            }
        }
        
        public static string favorite_plural {
            get {
                return ResourceManager.GetString("favorite_plural", resourceCulture);
            }
        }
        
        public static string favorites_title {
            get {
                return ResourceManager.GetString("favorites_title", resourceCulture);
            }
        }
        
        public static string favorite_action_addtofavorite {
            get {
                return ResourceManager.GetString("favorite_action_addtofavorite", resourceCulture);
            }
        }
        
        public static string favorite_action_deletefavorite {
            get {
                return ResourceManager.GetString("favorite_action_deletefavorite", resourceCulture);
            }
        }
        
        public static string favorite_action_renamefavorite {
            get {
                return ResourceManager.GetString("favorite_action_renamefavorite", resourceCulture);
            }
        }
        
        public static string favorite_action_removefromfavorite {
            get {
                return ResourceManager.GetString("favorite_action_removefromfavorite", resourceCulture);
            }
        }
        
        public static string multiselection_addtofavorite {
            get {
                return ResourceManager.GetString("multiselection_addtofavorite", resourceCulture);
            }
        }
        
        public static string multiselection_deletefavorite {
            get {
                return ResourceManager.GetString("multiselection_deletefavorite", resourceCulture);
            }
        }
        
        public static string addtofavorite_title {
            get {
                return ResourceManager.GetString("addtofavorite_title", resourceCulture);
            }
        }
        
        public static string addtofavorite_description {
            get {
                return ResourceManager.GetString("addtofavorite_description", resourceCulture);
            }
        }
        
        public static string addtofavorite_save {
            get {
                return ResourceManager.GetString("addtofavorite_save", resourceCulture);
            }
        }
        
        public static string favorites_dialog_title {
            get {
                return ResourceManager.GetString("favorites_dialog_title", resourceCulture);
            }
        }
        
        public static string favorites_name_already_exists {
            get {
                return ResourceManager.GetString("favorites_name_already_exists", resourceCulture);
            }
        }
        
        public static string favorites_name_required {
            get {
                return ResourceManager.GetString("favorites_name_required", resourceCulture);
            }
        }
        
        public static string favorites_must_select_one_favorite {
            get {
                return ResourceManager.GetString("favorites_must_select_one_favorite", resourceCulture);
            }
        }
        
        public static string favorites_create_prompt {
            get {
                return ResourceManager.GetString("favorites_create_prompt", resourceCulture);
            }
        }
        
        public static string favorites_rename_prompt {
            get {
                return ResourceManager.GetString("favorites_rename_prompt", resourceCulture);
            }
        }
        
        public static string favorites_delete_confirm {
            get {
                return ResourceManager.GetString("favorites_delete_confirm", resourceCulture);
            }
        }
        
        public static string favorites_delete_multiple_confirm {
            get {
                return ResourceManager.GetString("favorites_delete_multiple_confirm", resourceCulture);
            }
        }
        
        public static string favorites_removefromfavorite_confirm {
            get {
                return ResourceManager.GetString("favorites_removefromfavorite_confirm", resourceCulture);
            }
        }
        
        public static string favorites_removefromfavorite_multiple_confirm {
            get {
                return ResourceManager.GetString("favorites_removefromfavorite_multiple_confirm", resourceCulture);
            }
        }
        
        public static string x_favorite_plural {
            get {
                return ResourceManager.GetString("x_favorite_plural", resourceCulture);
            }
        }
        
        public static string x_favorite {
            get {
                return ResourceManager.GetString("x_favorite", resourceCulture);
            }
        }
        
        public static string favorites_offline_dialog_error_no_connection {
            get {
                return ResourceManager.GetString("favorites_offline_dialog_error_no_connection", resourceCulture);
            }
        }
        
        public static string page {
            get {
                return ResourceManager.GetString("page", resourceCulture);
            }
        }
        
        public static string documentnavigation_pageindicator {
            get {
                return ResourceManager.GetString("documentnavigation_pageindicator", resourceCulture);
            }
        }
        
        public static string download_completed_notification {
            get {
                return ResourceManager.GetString("download_completed_notification", resourceCulture);
            }
        }
        
        public static string connectivity_error_title {
            get {
                return ResourceManager.GetString("connectivity_error_title", resourceCulture);
            }
        }
        
        public static string connectivity_error_message_compare {
            get {
                return ResourceManager.GetString("connectivity_error_message_compare", resourceCulture);
            }
        }
        
        public static string connectivity_error_message_forgotpassword {
            get {
                return ResourceManager.GetString("connectivity_error_message_forgotpassword", resourceCulture);
            }
        }
        
        public static string connectivity_error_message_editprofile {
            get {
                return ResourceManager.GetString("connectivity_error_message_editprofile", resourceCulture);
            }
        }
        
        public static string connectivity_error_message_changepassword {
            get {
                return ResourceManager.GetString("connectivity_error_message_changepassword", resourceCulture);
            }
        }
        
        public static string connectivity_error_message_issuehistory {
            get {
                return ResourceManager.GetString("connectivity_error_message_issuehistory", resourceCulture);
            }
        }
        
        public static string connectivity_errror_message_issueexport {
            get {
                return ResourceManager.GetString("connectivity_errror_message_issueexport", resourceCulture);
            }
        }
        
        public static string connectivity_errror_message_subscriptions {
            get {
                return ResourceManager.GetString("connectivity_errror_message_subscriptions", resourceCulture);
            }
        }
        
        public static string connectivity_errror_message_delete_account {
            get {
                return ResourceManager.GetString("connectivity_errror_message_delete_account", resourceCulture);
            }
        }
        
        public static string connectivity_offline {
            get {
                return ResourceManager.GetString("connectivity_offline", resourceCulture);
            }
        }
        
        public static string issue_report_export_title {
            get {
                return ResourceManager.GetString("issue_report_export_title", resourceCulture);
            }
        }
        
        public static string issue_report_export_groupby {
            get {
                return ResourceManager.GetString("issue_report_export_groupby", resourceCulture);
            }
        }
        
        public static string issue_report_export_orderby {
            get {
                return ResourceManager.GetString("issue_report_export_orderby", resourceCulture);
            }
        }
        
        public static string ascending {
            get {
                return ResourceManager.GetString("ascending", resourceCulture);
            }
        }
        
        public static string descending {
            get {
                return ResourceManager.GetString("descending", resourceCulture);
            }
        }
        
        public static string dropdown_control_placeholder {
            get {
                return ResourceManager.GetString("dropdown_control_placeholder", resourceCulture);
            }
        }
        
        public static string unauthorized_title {
            get {
                return ResourceManager.GetString("unauthorized_title", resourceCulture);
            }
        }
        
        public static string unauthorized_message {
            get {
                return ResourceManager.GetString("unauthorized_message", resourceCulture);
            }
        }
        
        public static string error {
            get {
                return ResourceManager.GetString("error", resourceCulture);
            }
        }
        
        public static string wait_for_download_to_finish {
            get {
                return ResourceManager.GetString("wait_for_download_to_finish", resourceCulture);
            }
        }
        
        public static string edit {
            get {
                return ResourceManager.GetString("edit", resourceCulture);
            }
        }
    }
}
