namespace LannoDor.Core {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {
        
        public static string tooltip_show_lists {
            get {
                return ResourceManager.GetString("tooltip_show_lists", resourceCulture);
            }
        }
        
        public static string tooltip_compare {
            get {
                return ResourceManager.GetString("tooltip_compare", resourceCulture);
            }
        }
        
        public static string tooltip_share {
            get {
                return ResourceManager.GetString("tooltip_share", resourceCulture);
            }
        }
        
        public static string tooltip_next_photo {
            get {
                return ResourceManager.GetString("tooltip_next_photo", resourceCulture);
            }
        }
        
        public static string tooltip_previous_photo {
            get {
                return ResourceManager.GetString("tooltip_previous_photo", resourceCulture);
            }
        }
        
        public static string tooltip_sync {
            get {
                return ResourceManager.GetString("tooltip_sync", resourceCulture);
            }
        }
        
        public static string tooltip_shape_polygon {
            get {
                return ResourceManager.GetString("tooltip_shape_polygon", resourceCulture);
            }
        }
        
        public static string tooltip_shape_free_cloud {
            get {
                return ResourceManager.GetString("tooltip_shape_free_cloud", resourceCulture);
            }
        }
        
        public static string tooltip_shape_polyline {
            get {
                return ResourceManager.GetString("tooltip_shape_polyline", resourceCulture);
            }
        }
        
        public static string tooltip_shape_line {
            get {
                return ResourceManager.GetString("tooltip_shape_line", resourceCulture);
            }
        }
        
        public static string tooltip_shape_cross {
            get {
                return ResourceManager.GetString("tooltip_shape_cross", resourceCulture);
            }
        }
        
        public static string tooltip_shape_checkmark {
            get {
                return ResourceManager.GetString("tooltip_shape_checkmark", resourceCulture);
            }
        }
        
        public static string tooltip_shape_circle {
            get {
                return ResourceManager.GetString("tooltip_shape_circle", resourceCulture);
            }
        }
        
        public static string tooltip_shape_square {
            get {
                return ResourceManager.GetString("tooltip_shape_square", resourceCulture);
            }
        }
        
        public static string tooltip_stamp_selected {
            get {
                return ResourceManager.GetString("tooltip_stamp_selected", resourceCulture);
            }
        }
        
        public static string tooltip_stamp_list_selected {
            get {
                return ResourceManager.GetString("tooltip_stamp_list_selected", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_potential_smart_links {
            get {
                return ResourceManager.GetString("tooltip_toggle_potential_smart_links", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_add_smart_links {
            get {
                return ResourceManager.GetString("tooltip_toggle_add_smart_links", resourceCulture);
            }
        }
        
        public static string tooltip_new_layer {
            get {
                return ResourceManager.GetString("tooltip_new_layer", resourceCulture);
            }
        }
        
        public static string tooltip_export_layers {
            get {
                return ResourceManager.GetString("tooltip_export_layers", resourceCulture);
            }
        }
        
        public static string tooltip_menu {
            get {
                return ResourceManager.GetString("tooltip_menu", resourceCulture);
            }
        }
        
        public static string tooltip_folder_option_menu {
            get {
                return ResourceManager.GetString("tooltip_folder_option_menu", resourceCulture);
            }
        }
        
        public static string tooltip_next_document {
            get {
                return ResourceManager.GetString("tooltip_next_document", resourceCulture);
            }
        }
        
        public static string tooltip_previous_document {
            get {
                return ResourceManager.GetString("tooltip_previous_document", resourceCulture);
            }
        }
        
        public static string tooltip_next_page {
            get {
                return ResourceManager.GetString("tooltip_next_page", resourceCulture);
            }
        }
        
        public static string tooltip_previous_page {
            get {
                return ResourceManager.GetString("tooltip_previous_page", resourceCulture);
            }
        }
        
        public static string tooltip_go_to_page {
            get {
                return ResourceManager.GetString("tooltip_go_to_page", resourceCulture);
            }
        }
        
        public static string tooltip_delete {
            get {
                return ResourceManager.GetString("tooltip_delete", resourceCulture);
            }
        }
        
        public static string tooltip_show_revisions {
            get {
                return ResourceManager.GetString("tooltip_show_revisions", resourceCulture);
            }
        }
        
        public static string tooltip_new_count_group {
            get {
                return ResourceManager.GetString("tooltip_new_count_group", resourceCulture);
            }
        }
        
        public static string tooltip_export_count_groups {
            get {
                return ResourceManager.GetString("tooltip_export_count_groups", resourceCulture);
            }
        }
        
        public static string tooltip_new_measure_group {
            get {
                return ResourceManager.GetString("tooltip_new_measure_group", resourceCulture);
            }
        }
        
        public static string tooltip_export_measure_groups {
            get {
                return ResourceManager.GetString("tooltip_export_measure_groups", resourceCulture);
            }
        }
        
        public static string tooltip_activate_layer_across_all_folder_documents {
            get {
                return ResourceManager.GetString("tooltip_activate_layer_across_all_folder_documents", resourceCulture);
            }
        }
        
        public static string tooltip_admin_web_portal {
            get {
                return ResourceManager.GetString("tooltip_admin_web_portal", resourceCulture);
            }
        }
        
        public static string issue_createdby {
            get {
                return ResourceManager.GetString("issue_createdby", resourceCulture);
            }
        }
        
        public static string push_notification_channel_name {
            get {
                return ResourceManager.GetString("push_notification_channel_name", resourceCulture);
            }
        }
        
        public static string push_notification_channel_description {
            get {
                return ResourceManager.GetString("push_notification_channel_description", resourceCulture);
            }
        }
        
        public static string issue_report_export_none {
            get {
                return ResourceManager.GetString("issue_report_export_none", resourceCulture);
            }
        }
        
        public static string issue_report_export_category {
            get {
                return ResourceManager.GetString("issue_report_export_category", resourceCulture);
            }
        }
        
        public static string issue_report_export_number {
            get {
                return ResourceManager.GetString("issue_report_export_number", resourceCulture);
            }
        }
        
        public static string issue_report_export_description {
            get {
                return ResourceManager.GetString("issue_report_export_description", resourceCulture);
            }
        }
        
        public static string issue_report_export_list {
            get {
                return ResourceManager.GetString("issue_report_export_list", resourceCulture);
            }
        }
        
        public static string issue_report_export_status {
            get {
                return ResourceManager.GetString("issue_report_export_status", resourceCulture);
            }
        }
        
        public static string issue_report_export_document {
            get {
                return ResourceManager.GetString("issue_report_export_document", resourceCulture);
            }
        }
        
        public static string issue_report_export_location {
            get {
                return ResourceManager.GetString("issue_report_export_location", resourceCulture);
            }
        }
        
        public static string issue_report_export_photo {
            get {
                return ResourceManager.GetString("issue_report_export_photo", resourceCulture);
            }
        }
        
        public static string issue_report_export_priority {
            get {
                return ResourceManager.GetString("issue_report_export_priority", resourceCulture);
            }
        }
        
        public static string issue_report_export_duedate {
            get {
                return ResourceManager.GetString("issue_report_export_duedate", resourceCulture);
            }
        }
        
        public static string issue_report_export_comments {
            get {
                return ResourceManager.GetString("issue_report_export_comments", resourceCulture);
            }
        }
        
        public static string issue_report_export_createdby {
            get {
                return ResourceManager.GetString("issue_report_export_createdby", resourceCulture);
            }
        }
        
        public static string issue_report_export_history {
            get {
                return ResourceManager.GetString("issue_report_export_history", resourceCulture);
            }
        }
        
        public static string issue_report_export_assignees {
            get {
                return ResourceManager.GetString("issue_report_export_assignees", resourceCulture);
            }
        }
        
        public static string custom {
            get {
                return ResourceManager.GetString("custom", resourceCulture);
            }
        }
        
        public static string detailed {
            get {
                return ResourceManager.GetString("detailed", resourceCulture);
            }
        }
        
        public static string photo_unable_to_select {
            get {
                return ResourceManager.GetString("photo_unable_to_select", resourceCulture);
            }
        }
        
        public static string issue_pdf_export_menu_title {
            get {
                return ResourceManager.GetString("issue_pdf_export_menu_title", resourceCulture);
            }
        }
        
        public static string this_is_your_project_list {
            get {
                return ResourceManager.GetString("this_is_your_project_list", resourceCulture);
            }
        }
        
        public static string here_you_can {
            get {
                return ResourceManager.GetString("here_you_can", resourceCulture);
            }
        }
        
        public static string view_projects {
            get {
                return ResourceManager.GetString("view_projects", resourceCulture);
            }
        }
        
        public static string explore_the_demo {
            get {
                return ResourceManager.GetString("explore_the_demo", resourceCulture);
            }
        }
        
        public static string create_your_own {
            get {
                return ResourceManager.GetString("create_your_own", resourceCulture);
            }
        }
        
        public static string show_me_how_to_create_project_web {
            get {
                return ResourceManager.GetString("show_me_how_to_create_project_web", resourceCulture);
            }
        }
        
        public static string ask_your_admin_to_add_you {
            get {
                return ResourceManager.GetString("ask_your_admin_to_add_you", resourceCulture);
            }
        }
        
        public static string no_projects_yet {
            get {
                return ResourceManager.GetString("no_projects_yet", resourceCulture);
            }
        }
        
        public static string create_project_site_url {
            get {
                return ResourceManager.GetString("create_project_site_url", resourceCulture);
            }
        }
        
        public static string @required {
            get {
                return ResourceManager.GetString("required", resourceCulture);
            }
        }
        
        public static string folder_restricted {
            get {
                return ResourceManager.GetString("folder_restricted", resourceCulture);
            }
        }
        
        public static string document_restricted {
            get {
                return ResourceManager.GetString("document_restricted", resourceCulture);
            }
        }
        
        public static string history_OwnerChanged {
            get {
                return ResourceManager.GetString("history_OwnerChanged", resourceCulture);
            }
        }
        
        public static string oss_license_translate_warning {
            get {
                return ResourceManager.GetString("oss_license_translate_warning", resourceCulture);
            }
        }
        
        public static string daily_reports_title {
            get {
                return ResourceManager.GetString("daily_reports_title", resourceCulture);
            }
        }
        
        public static string daily_reports_count_suffix_text {
            get {
                return ResourceManager.GetString("daily_reports_count_suffix_text", resourceCulture);
            }
        }
        
        public static string daily_reports_count_suffix_text_plural {
            get {
                return ResourceManager.GetString("daily_reports_count_suffix_text_plural", resourceCulture);
            }
        }
        
        public static string daily_reports_today {
            get {
                return ResourceManager.GetString("daily_reports_today", resourceCulture);
            }
        }
        
        public static string daily_reports_date_picker_format {
            get {
                return ResourceManager.GetString("daily_reports_date_picker_format", resourceCulture);
            }
        }
        
        public static string daily_reports_long_date_format {
            get {
                return ResourceManager.GetString("daily_reports_long_date_format", resourceCulture);
            }
        }
        
        public static string daily_reports_outside_scope_message {
            get {
                return ResourceManager.GetString("daily_reports_outside_scope_message", resourceCulture);
            }
        }
        
        public static string daily_report_list_week_of {
            get {
                return ResourceManager.GetString("daily_report_list_week_of", resourceCulture);
            }
        }
        
        public static string daily_report_list_header_details {
            get {
                return ResourceManager.GetString("daily_report_list_header_details", resourceCulture);
            }
        }
        
        public static string daily_report_list_no_results {
            get {
                return ResourceManager.GetString("daily_report_list_no_results", resourceCulture);
            }
        }
        
        public static string daily_report_filter_date {
            get {
                return ResourceManager.GetString("daily_report_filter_date", resourceCulture);
            }
        }
        
        public static string daily_report_filter_date_after {
            get {
                return ResourceManager.GetString("daily_report_filter_date_after", resourceCulture);
            }
        }
        
        public static string daily_report_filter_date_before {
            get {
                return ResourceManager.GetString("daily_report_filter_date_before", resourceCulture);
            }
        }
        
        public static string daily_report_filter_date_exact {
            get {
                return ResourceManager.GetString("daily_report_filter_date_exact", resourceCulture);
            }
        }
        
        public static string daily_report_filter_reporter {
            get {
                return ResourceManager.GetString("daily_report_filter_reporter", resourceCulture);
            }
        }
        
        public static string daily_report_filter_reviewer {
            get {
                return ResourceManager.GetString("daily_report_filter_reviewer", resourceCulture);
            }
        }
        
        public static string daily_report_filter_status {
            get {
                return ResourceManager.GetString("daily_report_filter_status", resourceCulture);
            }
        }
        
        public static string daily_report_approve {
            get {
                return ResourceManager.GetString("daily_report_approve", resourceCulture);
            }
        }
        
        public static string daily_report_reject {
            get {
                return ResourceManager.GetString("daily_report_reject", resourceCulture);
            }
        }
        
        public static string daily_report_email {
            get {
                return ResourceManager.GetString("daily_report_email", resourceCulture);
            }
        }
        
        public static string daily_report_comment {
            get {
                return ResourceManager.GetString("daily_report_comment", resourceCulture);
            }
        }
        
        public static string daily_report_comment_approve {
            get {
                return ResourceManager.GetString("daily_report_comment_approve", resourceCulture);
            }
        }
        
        public static string daily_report_comment_reject {
            get {
                return ResourceManager.GetString("daily_report_comment_reject", resourceCulture);
            }
        }
        
        public static string daily_reports_comment_approved {
            get {
                return ResourceManager.GetString("daily_reports_comment_approved", resourceCulture);
            }
        }
        
        public static string daily_reports_comment_rejected {
            get {
                return ResourceManager.GetString("daily_reports_comment_rejected", resourceCulture);
            }
        }
        
        public static string daily_report_copy_link {
            get {
                return ResourceManager.GetString("daily_report_copy_link", resourceCulture);
            }
        }
        
        public static string daily_report_generate_pdf {
            get {
                return ResourceManager.GetString("daily_report_generate_pdf", resourceCulture);
            }
        }
        
        public static string daily_report_generate_xls {
            get {
                return ResourceManager.GetString("daily_report_generate_xls", resourceCulture);
            }
        }
        
        public static string daily_report_collapse_all {
            get {
                return ResourceManager.GetString("daily_report_collapse_all", resourceCulture);
            }
        }
        
        public static string daily_report_expand_all {
            get {
                return ResourceManager.GetString("daily_report_expand_all", resourceCulture);
            }
        }
        
        public static string daily_report_export_pdf_title {
            get {
                return ResourceManager.GetString("daily_report_export_pdf_title", resourceCulture);
            }
        }
        
        public static string daily_report_export_xls_title {
            get {
                return ResourceManager.GetString("daily_report_export_xls_title", resourceCulture);
            }
        }
        
        public static string daily_report_export_details_message {
            get {
                return ResourceManager.GetString("daily_report_export_details_message", resourceCulture);
            }
        }
        
        public static string daily_report_delete_title {
            get {
                return ResourceManager.GetString("daily_report_delete_title", resourceCulture);
            }
        }
        
        public static string daily_report_delete_message {
            get {
                return ResourceManager.GetString("daily_report_delete_message", resourceCulture);
            }
        }
        
        public static string daily_report_submit {
            get {
                return ResourceManager.GetString("daily_report_submit", resourceCulture);
            }
        }
        
        public static string daily_report_once_submitted {
            get {
                return ResourceManager.GetString("daily_report_once_submitted", resourceCulture);
            }
        }
        
        public static string daily_report_commit {
            get {
                return ResourceManager.GetString("daily_report_commit", resourceCulture);
            }
        }
        
        public static string daily_report_once_committed {
            get {
                return ResourceManager.GetString("daily_report_once_committed", resourceCulture);
            }
        }
        
        public static string daily_report_sections_not_filled {
            get {
                return ResourceManager.GetString("daily_report_sections_not_filled", resourceCulture);
            }
        }
        
        public static string daily_report_placeholder_resource_name {
            get {
                return ResourceManager.GetString("daily_report_placeholder_resource_name", resourceCulture);
            }
        }
        
        public static string daily_report_placeholder_activity {
            get {
                return ResourceManager.GetString("daily_report_placeholder_activity", resourceCulture);
            }
        }
        
        public static string daily_report_placeholder_notes {
            get {
                return ResourceManager.GetString("daily_report_placeholder_notes", resourceCulture);
            }
        }
        
        public static string daily_report_placeholder_title {
            get {
                return ResourceManager.GetString("daily_report_placeholder_title", resourceCulture);
            }
        }
        
        public static string workflows_title {
            get {
                return ResourceManager.GetString("workflows_title", resourceCulture);
            }
        }
        
        public static string workflow_collapse_all {
            get {
                return ResourceManager.GetString("workflow_collapse_all", resourceCulture);
            }
        }
        
        public static string workflow_expand_all {
            get {
                return ResourceManager.GetString("workflow_expand_all", resourceCulture);
            }
        }
        
        public static string workflow_jump_to {
            get {
                return ResourceManager.GetString("workflow_jump_to", resourceCulture);
            }
        }
        
        public static string workflow_status_unassigned {
            get {
                return ResourceManager.GetString("workflow_status_unassigned", resourceCulture);
            }
        }
        
        public static string workflow_no_workflow_message {
            get {
                return ResourceManager.GetString("workflow_no_workflow_message", resourceCulture);
            }
        }
        
        public static string workflow_create_workflow_message {
            get {
                return ResourceManager.GetString("workflow_create_workflow_message", resourceCulture);
            }
        }
        
        public static string workflow_pin_select_title {
            get {
                return ResourceManager.GetString("workflow_pin_select_title", resourceCulture);
            }
        }
        
        public static string workflow_pin_create_button {
            get {
                return ResourceManager.GetString("workflow_pin_create_button", resourceCulture);
            }
        }
        
        public static string workflow_pin_header_number_ref {
            get {
                return ResourceManager.GetString("workflow_pin_header_number_ref", resourceCulture);
            }
        }
        
        public static string workflow_pin_header_status {
            get {
                return ResourceManager.GetString("workflow_pin_header_status", resourceCulture);
            }
        }
        
        public static string workflow_pin_header_status_title {
            get {
                return ResourceManager.GetString("workflow_pin_header_status_title", resourceCulture);
            }
        }
        
        public static string workflow_pin_header_title_description {
            get {
                return ResourceManager.GetString("workflow_pin_header_title_description", resourceCulture);
            }
        }
        
        public static string workflow_pin_header_description {
            get {
                return ResourceManager.GetString("workflow_pin_header_description", resourceCulture);
            }
        }
        
        public static string workflow_pin_menu_title {
            get {
                return ResourceManager.GetString("workflow_pin_menu_title", resourceCulture);
            }
        }
        
        public static string workflow_pin_navigate_to_document {
            get {
                return ResourceManager.GetString("workflow_pin_navigate_to_document", resourceCulture);
            }
        }
        
        public static string workflow_pin_delete {
            get {
                return ResourceManager.GetString("workflow_pin_delete", resourceCulture);
            }
        }
        
        public static string workflow_pin_counter_format {
            get {
                return ResourceManager.GetString("workflow_pin_counter_format", resourceCulture);
            }
        }
        
        public static string workflow_pin_section_header {
            get {
                return ResourceManager.GetString("workflow_pin_section_header", resourceCulture);
            }
        }
        
        public static string workflow_create_workflow_menu {
            get {
                return ResourceManager.GetString("workflow_create_workflow_menu", resourceCulture);
            }
        }
        
        public static string workflow_due_date {
            get {
                return ResourceManager.GetString("workflow_due_date", resourceCulture);
            }
        }
        
        public static string workflow_due_date_overdue {
            get {
                return ResourceManager.GetString("workflow_due_date_overdue", resourceCulture);
            }
        }
        
        public static string workflow_opened_date {
            get {
                return ResourceManager.GetString("workflow_opened_date", resourceCulture);
            }
        }
        
        public static string workflow_closed_date {
            get {
                return ResourceManager.GetString("workflow_closed_date", resourceCulture);
            }
        }
        
        public static string workflow_filter_all {
            get {
                return ResourceManager.GetString("workflow_filter_all", resourceCulture);
            }
        }
        
        public static string filter_selected {
            get {
                return ResourceManager.GetString("filter_selected", resourceCulture);
            }
        }
        
        public static string workflow_priority {
            get {
                return ResourceManager.GetString("workflow_priority", resourceCulture);
            }
        }
        
        public static string workflow_priority_name {
            get {
                return ResourceManager.GetString("workflow_priority_name", resourceCulture);
            }
        }
        
        public static string workflow_create_workflow {
            get {
                return ResourceManager.GetString("workflow_create_workflow", resourceCulture);
            }
        }
        
        public static string workflow_priority_low {
            get {
                return ResourceManager.GetString("workflow_priority_low", resourceCulture);
            }
        }
        
        public static string workflow_priority_normal {
            get {
                return ResourceManager.GetString("workflow_priority_normal", resourceCulture);
            }
        }
        
        public static string workflow_priority_high {
            get {
                return ResourceManager.GetString("workflow_priority_high", resourceCulture);
            }
        }
        
        public static string workflow_history_closed_by {
            get {
                return ResourceManager.GetString("workflow_history_closed_by", resourceCulture);
            }
        }
        
        public static string workflow_history_prefix {
            get {
                return ResourceManager.GetString("workflow_history_prefix", resourceCulture);
            }
        }
        
        public static string workflow_history_name_singular {
            get {
                return ResourceManager.GetString("workflow_history_name_singular", resourceCulture);
            }
        }
        
        public static string workflow_history_name_plural {
            get {
                return ResourceManager.GetString("workflow_history_name_plural", resourceCulture);
            }
        }
        
        public static string workflow_history_comment {
            get {
                return ResourceManager.GetString("workflow_history_comment", resourceCulture);
            }
        }
        
        public static string workflow_history_document_note {
            get {
                return ResourceManager.GetString("workflow_history_document_note", resourceCulture);
            }
        }
        
        public static string workflow_history_document {
            get {
                return ResourceManager.GetString("workflow_history_document", resourceCulture);
            }
        }
        
        public static string workflow_history_photo_note {
            get {
                return ResourceManager.GetString("workflow_history_photo_note", resourceCulture);
            }
        }
        
        public static string workflow_history_photo_name {
            get {
                return ResourceManager.GetString("workflow_history_photo_name", resourceCulture);
            }
        }
        
        public static string workflow_history_photo {
            get {
                return ResourceManager.GetString("workflow_history_photo", resourceCulture);
            }
        }
        
        public static string workflow_history_status_name {
            get {
                return ResourceManager.GetString("workflow_history_status_name", resourceCulture);
            }
        }
        
        public static string workflow_history_share_history_link {
            get {
                return ResourceManager.GetString("workflow_history_share_history_link", resourceCulture);
            }
        }
        
        public static string workflow_history_no_history_message {
            get {
                return ResourceManager.GetString("workflow_history_no_history_message", resourceCulture);
            }
        }
        
        public static string workflow_history_days {
            get {
                return ResourceManager.GetString("workflow_history_days", resourceCulture);
            }
        }
        
        public static string workflow_history_discipline_name {
            get {
                return ResourceManager.GetString("workflow_history_discipline_name", resourceCulture);
            }
        }
        
        public static string workflow_history_created_date_and_by {
            get {
                return ResourceManager.GetString("workflow_history_created_date_and_by", resourceCulture);
            }
        }
        
        public static string workflow_history_files {
            get {
                return ResourceManager.GetString("workflow_history_files", resourceCulture);
            }
        }
        
        public static string workflow_history_pin {
            get {
                return ResourceManager.GetString("workflow_history_pin", resourceCulture);
            }
        }
        
        public static string workflow_general_reference_number {
            get {
                return ResourceManager.GetString("workflow_general_reference_number", resourceCulture);
            }
        }
        
        public static string workflow_general_reference_number_placeholder {
            get {
                return ResourceManager.GetString("workflow_general_reference_number_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_general_number {
            get {
                return ResourceManager.GetString("workflow_general_number", resourceCulture);
            }
        }
        
        public static string workflow_general_title {
            get {
                return ResourceManager.GetString("workflow_general_title", resourceCulture);
            }
        }
        
        public static string workflow_general_title_placeholder {
            get {
                return ResourceManager.GetString("workflow_general_title_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_general_assignees {
            get {
                return ResourceManager.GetString("workflow_general_assignees", resourceCulture);
            }
        }
        
        public static string workflow_general_due_date_placeholder {
            get {
                return ResourceManager.GetString("workflow_general_due_date_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_general_status {
            get {
                return ResourceManager.GetString("workflow_general_status", resourceCulture);
            }
        }
        
        public static string workflow_general_by {
            get {
                return ResourceManager.GetString("workflow_general_by", resourceCulture);
            }
        }
        
        public static string workflow_general_created_on {
            get {
                return ResourceManager.GetString("workflow_general_created_on", resourceCulture);
            }
        }
        
        public static string workflow_all_workflows_filter_message {
            get {
                return ResourceManager.GetString("workflow_all_workflows_filter_message", resourceCulture);
            }
        }
        
        public static string workflow_status_not_saved_title {
            get {
                return ResourceManager.GetString("workflow_status_not_saved_title", resourceCulture);
            }
        }
        
        public static string workflow_status_not_saved_message {
            get {
                return ResourceManager.GetString("workflow_status_not_saved_message", resourceCulture);
            }
        }
        
        public static string workflow_description_description {
            get {
                return ResourceManager.GetString("workflow_description_description", resourceCulture);
            }
        }
        
        public static string workflow_description_more_information {
            get {
                return ResourceManager.GetString("workflow_description_more_information", resourceCulture);
            }
        }
        
        public static string workflow_description_resolution {
            get {
                return ResourceManager.GetString("workflow_description_resolution", resourceCulture);
            }
        }
        
        public static string workflow_description_description_placeholder {
            get {
                return ResourceManager.GetString("workflow_description_description_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_description_more_information_placeholder {
            get {
                return ResourceManager.GetString("workflow_description_more_information_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_description_resolution_placeholder {
            get {
                return ResourceManager.GetString("workflow_description_resolution_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_general_raised_by {
            get {
                return ResourceManager.GetString("workflow_general_raised_by", resourceCulture);
            }
        }
        
        public static string workflow_no_items_assigned_message {
            get {
                return ResourceManager.GetString("workflow_no_items_assigned_message", resourceCulture);
            }
        }
        
        public static string workflow_general_pending {
            get {
                return ResourceManager.GetString("workflow_general_pending", resourceCulture);
            }
        }
        
        public static string workflow_add_info_discipline {
            get {
                return ResourceManager.GetString("workflow_add_info_discipline", resourceCulture);
            }
        }
        
        public static string workflow_add_info_cost_impact {
            get {
                return ResourceManager.GetString("workflow_add_info_cost_impact", resourceCulture);
            }
        }
        
        public static string workflow_add_info_cost_impact_placeholder {
            get {
                return ResourceManager.GetString("workflow_add_info_cost_impact_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_add_info_schedule_impact {
            get {
                return ResourceManager.GetString("workflow_add_info_schedule_impact", resourceCulture);
            }
        }
        
        public static string workflow_add_info_schedule_impact_placeholder {
            get {
                return ResourceManager.GetString("workflow_add_info_schedule_impact_placeholder", resourceCulture);
            }
        }
        
        public static string workflow_filter_assignees {
            get {
                return ResourceManager.GetString("workflow_filter_assignees", resourceCulture);
            }
        }
        
        public static string workflow_filter_statuses {
            get {
                return ResourceManager.GetString("workflow_filter_statuses", resourceCulture);
            }
        }
        
        public static string workflow_filter_status_type {
            get {
                return ResourceManager.GetString("workflow_filter_status_type", resourceCulture);
            }
        }
        
        public static string workflow_filter_workflow_types {
            get {
                return ResourceManager.GetString("workflow_filter_workflow_types", resourceCulture);
            }
        }
        
        public static string workflow_filter_raised_by {
            get {
                return ResourceManager.GetString("workflow_filter_raised_by", resourceCulture);
            }
        }
        
        public static string workflow_filter_priority {
            get {
                return ResourceManager.GetString("workflow_filter_priority", resourceCulture);
            }
        }
        
        public static string workflow_filter_above {
            get {
                return ResourceManager.GetString("workflow_filter_above", resourceCulture);
            }
        }
        
        public static string workflow_filter_below {
            get {
                return ResourceManager.GetString("workflow_filter_below", resourceCulture);
            }
        }
        
        public static string workflow_filter_schedule_above_singular {
            get {
                return ResourceManager.GetString("workflow_filter_schedule_above_singular", resourceCulture);
            }
        }
        
        public static string workflow_filter_schedule_above_plural {
            get {
                return ResourceManager.GetString("workflow_filter_schedule_above_plural", resourceCulture);
            }
        }
        
        public static string workflow_filter_schedule_below_singular {
            get {
                return ResourceManager.GetString("workflow_filter_schedule_below_singular", resourceCulture);
            }
        }
        
        public static string workflow_filter_schedule_below_plural {
            get {
                return ResourceManager.GetString("workflow_filter_schedule_below_plural", resourceCulture);
            }
        }
        
        public static string workflow_filter_schedule_between {
            get {
                return ResourceManager.GetString("workflow_filter_schedule_between", resourceCulture);
            }
        }
        
        public static string workflow_filter_currency_above {
            get {
                return ResourceManager.GetString("workflow_filter_currency_above", resourceCulture);
            }
        }
        
        public static string workflow_filter_currency_below {
            get {
                return ResourceManager.GetString("workflow_filter_currency_below", resourceCulture);
            }
        }
        
        public static string workflow_filter_currency_between {
            get {
                return ResourceManager.GetString("workflow_filter_currency_between", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_changedby {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_changedby", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_title {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_title", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_number {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_number", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_refnumber {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_refnumber", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_raisedby {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_raisedby", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_assignees {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_assignees", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_duedate {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_duedate", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_status {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_status", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_priority {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_priority", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_disciplines {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_disciplines", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_location {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_location", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_costimpact {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_costimpact", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_scheduleimpact {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_scheduleimpact", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_tags {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_tags", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_description {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_description", resourceCulture);
            }
        }
        
        public static string workflowhistoryfieldfilter_moreinformation {
            get {
                return ResourceManager.GetString("workflowhistoryfieldfilter_moreinformation", resourceCulture);
            }
        }
    }
}
