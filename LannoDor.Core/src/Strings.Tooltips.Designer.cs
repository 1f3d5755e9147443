#pragma warning disable 1591

namespace LannoDor.Core {
    public partial class Strings {
        
        public static string history_AssigneeChanged {
            get {
                return ResourceManager.GetString("history_AssigneeChanged", resourceCulture);
            }
        }
        
        public static string history_AssigneesChanged {
            get {
                return ResourceManager.GetString("history_AssigneesChanged", resourceCulture);
            }
        }
        
        public static string history_CommentAdded {
            get {
                return ResourceManager.GetString("history_CommentAdded", resourceCulture);
            }
        }
        
        public static string history_PhotoAdded {
            get {
                return ResourceManager.GetString("history_PhotoAdded", resourceCulture);
            }
        }
        
        public static string history_PhotoDescriptionChanged {
            get {
                return ResourceManager.GetString("history_PhotoDescriptionChanged", resourceCulture);
            }
        }
        
        public static string history_PhotoRemoved {
            get {
                return ResourceManager.GetString("history_PhotoRemoved", resourceCulture);
            }
        }
        
        public static string history_StatusChanged {
            get {
                return ResourceManager.GetString("history_StatusChanged", resourceCulture);
            }
        }
        
        public static string history_LocationChanged {
            get {
                return ResourceManager.GetString("history_LocationChanged", resourceCulture);
            }
        }
        
        public static string history_CustomFieldChanged {
            get {
                return ResourceManager.GetString("history_CustomFieldChanged", resourceCulture);
            }
        }
        
        public static string history_CustomRelationChanged {
            get {
                return ResourceManager.GetString("history_CustomRelationChanged", resourceCulture);
            }
        }
        
        public static string history_FileAdded {
            get {
                return ResourceManager.GetString("history_FileAdded", resourceCulture);
            }
        }
        
        public static string history_FileRemoved {
            get {
                return ResourceManager.GetString("history_FileRemoved", resourceCulture);
            }
        }
        
        public static string history_issue_dateformat {
            get {
                return ResourceManager.GetString("history_issue_dateformat", resourceCulture);
            }
        }
        
        public static string history_issue_unassigned {
            get {
                return ResourceManager.GetString("history_issue_unassigned", resourceCulture);
            }
        }
        
        public static string history_issue_unlisted {
            get {
                return ResourceManager.GetString("history_issue_unlisted", resourceCulture);
            }
        }
        
        public static string history_issue_location_removed {
            get {
                return ResourceManager.GetString("history_issue_location_removed", resourceCulture);
            }
        }
        
        public static string history_issue_custom_relation_removed {
            get {
                return ResourceManager.GetString("history_issue_custom_relation_removed", resourceCulture);
            }
        }
        
        public static string history_detail_AssigneesChanged {
            get {
                return ResourceManager.GetString("history_detail_AssigneesChanged", resourceCulture);
            }
        }
        
        public static string history_detail_AssigneesRemoved {
            get {
                return ResourceManager.GetString("history_detail_AssigneesRemoved", resourceCulture);
            }
        }
        
        public static string history_detail_AssigneesRemoved_plural {
            get {
                return ResourceManager.GetString("history_detail_AssigneesRemoved_plural", resourceCulture);
            }
        }
        
        public static string history_detail_AssigneesAdded {
            get {
                return ResourceManager.GetString("history_detail_AssigneesAdded", resourceCulture);
            }
        }
        
        public static string history_detail_AssigneesAdded_plural {
            get {
                return ResourceManager.GetString("history_detail_AssigneesAdded_plural", resourceCulture);
            }
        }
        
        public static string issues_comments_title {
            get {
                return ResourceManager.GetString("issues_comments_title", resourceCulture);
            }
        }
        
        public static string issues_comments_placeholder {
            get {
                return ResourceManager.GetString("issues_comments_placeholder", resourceCulture);
            }
        }
        
        public static string issues_comments_post {
            get {
                return ResourceManager.GetString("issues_comments_post", resourceCulture);
            }
        }
        
        public static string issues_duedate_error {
            get {
                return ResourceManager.GetString("issues_duedate_error", resourceCulture);
            }
        }
        
        public static string issues_photo_deleting {
            get {
                return ResourceManager.GetString("issues_photo_deleting", resourceCulture);
            }
        }
        
        public static string category_still_in_use_in_active_issue {
            get {
                return ResourceManager.GetString("category_still_in_use_in_active_issue", resourceCulture);
            }
        }
        
        public static string user_cannot_create_or_modify_an_issue_category {
            get {
                return ResourceManager.GetString("user_cannot_create_or_modify_an_issue_category", resourceCulture);
            }
        }
        
        public static string user_cannot_create_or_modify_an_issue_list {
            get {
                return ResourceManager.GetString("user_cannot_create_or_modify_an_issue_list", resourceCulture);
            }
        }
        
        public static string user_cannot_create_or_modify_an_issue_location {
            get {
                return ResourceManager.GetString("user_cannot_create_or_modify_an_issue_location", resourceCulture);
            }
        }
        
        public static string issues_action_reopen {
            get {
                return ResourceManager.GetString("issues_action_reopen", resourceCulture);
            }
        }
        
        public static string issues_action_complete {
            get {
                return ResourceManager.GetString("issues_action_complete", resourceCulture);
            }
        }
        
        public static string issues_action_reject {
            get {
                return ResourceManager.GetString("issues_action_reject", resourceCulture);
            }
        }
        
        public static string issues_action_accept {
            get {
                return ResourceManager.GetString("issues_action_accept", resourceCulture);
            }
        }
        
        public static string issues_action_validate {
            get {
                return ResourceManager.GetString("issues_action_validate", resourceCulture);
            }
        }
        
        public static string issues_action_delete {
            get {
                return ResourceManager.GetString("issues_action_delete", resourceCulture);
            }
        }
        
        public static string issues_action_close {
            get {
                return ResourceManager.GetString("issues_action_close", resourceCulture);
            }
        }
        
        public static string issues_action_sendback {
            get {
                return ResourceManager.GetString("issues_action_sendback", resourceCulture);
            }
        }
        
        public static string issues_action_retract {
            get {
                return ResourceManager.GetString("issues_action_retract", resourceCulture);
            }
        }
        
        public static string issue_sendback_mandatory_comment {
            get {
                return ResourceManager.GetString("issue_sendback_mandatory_comment", resourceCulture);
            }
        }
        
        public static string issue_retract_mandatory_comment {
            get {
                return ResourceManager.GetString("issue_retract_mandatory_comment", resourceCulture);
            }
        }
        
        public static string issue_reject_mandatory_comment {
            get {
                return ResourceManager.GetString("issue_reject_mandatory_comment", resourceCulture);
            }
        }
        
        public static string issue_reopen_mandatory_comment {
            get {
                return ResourceManager.GetString("issue_reopen_mandatory_comment", resourceCulture);
            }
        }
        
        public static string issues_sendback_title {
            get {
                return ResourceManager.GetString("issues_sendback_title", resourceCulture);
            }
        }
        
        public static string issue_mesage_state_open {
            get {
                return ResourceManager.GetString("issue_mesage_state_open", resourceCulture);
            }
        }
        
        public static string issue_mesage_state_accepted {
            get {
                return ResourceManager.GetString("issue_mesage_state_accepted", resourceCulture);
            }
        }
        
        public static string issues_sendback_confirm {
            get {
                return ResourceManager.GetString("issues_sendback_confirm", resourceCulture);
            }
        }
        
        public static string issues_completed_title {
            get {
                return ResourceManager.GetString("issues_completed_title", resourceCulture);
            }
        }
        
        public static string issues_completed_confirm {
            get {
                return ResourceManager.GetString("issues_completed_confirm", resourceCulture);
            }
        }
        
        public static string issues_completed_placeholder {
            get {
                return ResourceManager.GetString("issues_completed_placeholder", resourceCulture);
            }
        }
        
        public static string issues_completed_placeholder_mandatory {
            get {
                return ResourceManager.GetString("issues_completed_placeholder_mandatory", resourceCulture);
            }
        }
        
        public static string issues_completed_photos_placeholder {
            get {
                return ResourceManager.GetString("issues_completed_photos_placeholder", resourceCulture);
            }
        }
        
        public static string issues_completed_photos_placeholder_mandatory {
            get {
                return ResourceManager.GetString("issues_completed_photos_placeholder_mandatory", resourceCulture);
            }
        }
        
        public static string issues_completed_positive_button {
            get {
                return ResourceManager.GetString("issues_completed_positive_button", resourceCulture);
            }
        }
        
        public static string issues_retract_title {
            get {
                return ResourceManager.GetString("issues_retract_title", resourceCulture);
            }
        }
        
        public static string issues_retract_confirm {
            get {
                return ResourceManager.GetString("issues_retract_confirm", resourceCulture);
            }
        }
        
        public static string issues_reject_title {
            get {
                return ResourceManager.GetString("issues_reject_title", resourceCulture);
            }
        }
        
        public static string issues_reject_confirm {
            get {
                return ResourceManager.GetString("issues_reject_confirm", resourceCulture);
            }
        }
        
        public static string generic_error_message {
            get {
                return ResourceManager.GetString("generic_error_message", resourceCulture);
            }
        }
        
        public static string generic_forbidden_message {
            get {
                return ResourceManager.GetString("generic_forbidden_message", resourceCulture);
            }
        }
        
        public static string issue_not_pending_validation {
            get {
                return ResourceManager.GetString("issue_not_pending_validation", resourceCulture);
            }
        }
        
        public static string issue_not_inprogress_or_open {
            get {
                return ResourceManager.GetString("issue_not_inprogress_or_open", resourceCulture);
            }
        }
        
        public static string issue_not_inprogress {
            get {
                return ResourceManager.GetString("issue_not_inprogress", resourceCulture);
            }
        }
        
        public static string issue_assign_button {
            get {
                return ResourceManager.GetString("issue_assign_button", resourceCulture);
            }
        }
        
        public static string issue_export_csv_button {
            get {
                return ResourceManager.GetString("issue_export_csv_button", resourceCulture);
            }
        }
        
        public static string issue_export_word_button {
            get {
                return ResourceManager.GetString("issue_export_word_button", resourceCulture);
            }
        }
        
        public static string issue_export_pdf_button {
            get {
                return ResourceManager.GetString("issue_export_pdf_button", resourceCulture);
            }
        }
        
        public static string issue_export_details_title {
            get {
                return ResourceManager.GetString("issue_export_details_title", resourceCulture);
            }
        }
        
        public static string issue_export_details_message {
            get {
                return ResourceManager.GetString("issue_export_details_message", resourceCulture);
            }
        }
        
        public static string currency_symbol {
            get {
                return ResourceManager.GetString("currency_symbol", resourceCulture);
            }
        }
        
        public static string user_notavailable {
            get {
                return ResourceManager.GetString("user_notavailable", resourceCulture);
            }
        }
        
        public static string issues_title_id {
            get {
                return ResourceManager.GetString("issues_title_id", resourceCulture);
            }
        }
        
        public static string issues_title_assignee {
            get {
                return ResourceManager.GetString("issues_title_assignee", resourceCulture);
            }
        }
        
        public static string issues_title_description {
            get {
                return ResourceManager.GetString("issues_title_description", resourceCulture);
            }
        }
        
        public static string issues_title_date {
            get {
                return ResourceManager.GetString("issues_title_date", resourceCulture);
            }
        }
        
        public static string issues_title_document {
            get {
                return ResourceManager.GetString("issues_title_document", resourceCulture);
            }
        }
        
        public static string IssueCategory_title_must_be_unique {
            get {
                return ResourceManager.GetString("IssueCategory_title_must_be_unique", resourceCulture);
            }
        }
        
        public static string IssueType_title_must_be_unique {
            get {
                return ResourceManager.GetString("IssueType_title_must_be_unique", resourceCulture);
            }
        }
        
        public static string IssueLocation_title_must_be_unique {
            get {
                return ResourceManager.GetString("IssueLocation_title_must_be_unique", resourceCulture);
            }
        }
        
        public static string IssueCustomValue_title_must_be_unique {
            get {
                return ResourceManager.GetString("IssueCustomValue_title_must_be_unique", resourceCulture);
            }
        }
        
        public static string issue_file_not_uploaded_title {
            get {
                return ResourceManager.GetString("issue_file_not_uploaded_title", resourceCulture);
            }
        }
        
        public static string issue_file_not_uploaded_title_plural {
            get {
                return ResourceManager.GetString("issue_file_not_uploaded_title_plural", resourceCulture);
            }
        }
        
        public static string issue_file_not_uploaded_message {
            get {
                return ResourceManager.GetString("issue_file_not_uploaded_message", resourceCulture);
            }
        }
        
        public static string issue_file_not_uploaded_more {
            get {
                return ResourceManager.GetString("issue_file_not_uploaded_more", resourceCulture);
            }
        }
        
        public static string issue_file_not_uploaded_more_plural {
            get {
                return ResourceManager.GetString("issue_file_not_uploaded_more_plural", resourceCulture);
            }
        }
        
        public static string stamp_title {
            get {
                return ResourceManager.GetString("stamp_title", resourceCulture);
            }
        }
        
        public static string stamp_subtitle {
            get {
                return ResourceManager.GetString("stamp_subtitle", resourceCulture);
            }
        }
        
        public static string stamp_count {
            get {
                return ResourceManager.GetString("stamp_count", resourceCulture);
            }
        }
        
        public static string stamp_selected_count {
            get {
                return ResourceManager.GetString("stamp_selected_count", resourceCulture);
            }
        }
        
        public static string stamp_predefined {
            get {
                return ResourceManager.GetString("stamp_predefined", resourceCulture);
            }
        }
        
        public static string stamp_custom {
            get {
                return ResourceManager.GetString("stamp_custom", resourceCulture);
            }
        }
        
        public static string stamp_add {
            get {
                return ResourceManager.GetString("stamp_add", resourceCulture);
            }
        }
        
        public static string stamp_delete {
            get {
                return ResourceManager.GetString("stamp_delete", resourceCulture);
            }
        }
        
        public static string stamp_offline {
            get {
                return ResourceManager.GetString("stamp_offline", resourceCulture);
            }
        }
        
        public static string stamp_include_date {
            get {
                return ResourceManager.GetString("stamp_include_date", resourceCulture);
            }
        }
        
        public static string stamp_include_name {
            get {
                return ResourceManager.GetString("stamp_include_name", resourceCulture);
            }
        }
        
        public static string stamp_make_transparent {
            get {
                return ResourceManager.GetString("stamp_make_transparent", resourceCulture);
            }
        }
        
        public static string favorite_permission_private {
            get {
                return ResourceManager.GetString("favorite_permission_private", resourceCulture);
            }
        }
        
        public static string favorite_permission_public {
            get {
                return ResourceManager.GetString("favorite_permission_public", resourceCulture);
            }
        }
        
        public static string favorite_permission_shared {
            get {
                return ResourceManager.GetString("favorite_permission_shared", resourceCulture);
            }
        }
        
        public static string favorite_permission_title {
            get {
                return ResourceManager.GetString("favorite_permission_title", resourceCulture);
            }
        }
        
        public static string favorite_permission_title_more {
            get {
                return ResourceManager.GetString("favorite_permission_title_more", resourceCulture);
            }
        }
        
        public static string favorite_permission_viewer_title {
            get {
                return ResourceManager.GetString("favorite_permission_viewer_title", resourceCulture);
            }
        }
        
        public static string share_favorite {
            get {
                return ResourceManager.GetString("share_favorite", resourceCulture);
            }
        }
        
        public static string favorite_permission_my_favorites {
            get {
                return ResourceManager.GetString("favorite_permission_my_favorites", resourceCulture);
            }
        }
        
        public static string favorite_permission_save {
            get {
                return ResourceManager.GetString("favorite_permission_save", resourceCulture);
            }
        }
        
        public static string export_document_config_pdf {
            get {
                return ResourceManager.GetString("export_document_config_pdf", resourceCulture);
            }
        }
        
        public static string export_document_config_markups {
            get {
                return ResourceManager.GetString("export_document_config_markups", resourceCulture);
            }
        }
        
        public static string export_document_config_folder_layers {
            get {
                return ResourceManager.GetString("export_document_config_folder_layers", resourceCulture);
            }
        }
        
        public static string export_document_config_folder_layers_none {
            get {
                return ResourceManager.GetString("export_document_config_folder_layers_none", resourceCulture);
            }
        }
        
        public static string export_document_config_all_revisions {
            get {
                return ResourceManager.GetString("export_document_config_all_revisions", resourceCulture);
            }
        }
        
        public static string export_document_config_all_revisions_subtitle {
            get {
                return ResourceManager.GetString("export_document_config_all_revisions_subtitle", resourceCulture);
            }
        }
        
        public static string export_document_config_include_only_pdfs {
            get {
                return ResourceManager.GetString("export_document_config_include_only_pdfs", resourceCulture);
            }
        }
        
        public static string export_document_config_include_only_pdfs_subtitle {
            get {
                return ResourceManager.GetString("export_document_config_include_only_pdfs_subtitle", resourceCulture);
            }
        }
        
        public static string ArchiveType_Zip {
            get {
                return ResourceManager.GetString("ArchiveType_Zip", resourceCulture);
            }
        }
        
        public static string ArchiveType_PDFBinderPerFolder {
            get {
                return ResourceManager.GetString("ArchiveType_PDFBinderPerFolder", resourceCulture);
            }
        }
        
        public static string ArchiveType_PDFBinder {
            get {
                return ResourceManager.GetString("ArchiveType_PDFBinder", resourceCulture);
            }
        }
        
        public static string ExportLayerPermission_Public {
            get {
                return ResourceManager.GetString("ExportLayerPermission_Public", resourceCulture);
            }
        }
        
        public static string ExportLayerPermission_Private {
            get {
                return ResourceManager.GetString("ExportLayerPermission_Private", resourceCulture);
            }
        }
        
        public static string ExportLayerPermission_Shared {
            get {
                return ResourceManager.GetString("ExportLayerPermission_Shared", resourceCulture);
            }
        }
        
        public static string measure_height {
            get {
                return ResourceManager.GetString("measure_height", resourceCulture);
            }
        }
        
        public static string measure_group_new_title {
            get {
                return ResourceManager.GetString("measure_group_new_title", resourceCulture);
            }
        }
        
        public static string measure_group_new_message {
            get {
                return ResourceManager.GetString("measure_group_new_message", resourceCulture);
            }
        }
        
        public static string measure_group_name {
            get {
                return ResourceManager.GetString("measure_group_name", resourceCulture);
            }
        }
        
        public static string measure_group_delete_title {
            get {
                return ResourceManager.GetString("measure_group_delete_title", resourceCulture);
            }
        }
        
        public static string measure_group_delete_message {
            get {
                return ResourceManager.GetString("measure_group_delete_message", resourceCulture);
            }
        }
        
        public static string contextmenu_annotation_measuregroup {
            get {
                return ResourceManager.GetString("contextmenu_annotation_measuregroup", resourceCulture);
            }
        }
        
        public static string toast_annotation_changemeasuregroup {
            get {
                return ResourceManager.GetString("toast_annotation_changemeasuregroup", resourceCulture);
            }
        }
        
        public static string measure_group_ispublic {
            get {
                return ResourceManager.GetString("measure_group_ispublic", resourceCulture);
            }
        }
        
        public static string measure_group_ispublic_message {
            get {
                return ResourceManager.GetString("measure_group_ispublic_message", resourceCulture);
            }
        }
        
        public static string measure_group_totals {
            get {
                return ResourceManager.GetString("measure_group_totals", resourceCulture);
            }
        }
        
        public static string photos_delete_permission_title {
            get {
                return ResourceManager.GetString("photos_delete_permission_title", resourceCulture);
            }
        }
        
        public static string photos_access_no_permission {
            get {
                return ResourceManager.GetString("photos_access_no_permission", resourceCulture);
            }
        }
        
        public static string photos_delete_permission_message {
            get {
                return ResourceManager.GetString("photos_delete_permission_message", resourceCulture);
            }
        }
        
        public static string photos_document_title {
            get {
                return ResourceManager.GetString("photos_document_title", resourceCulture);
            }
        }
        
        public static string photos_folder_title {
            get {
                return ResourceManager.GetString("photos_folder_title", resourceCulture);
            }
        }
        
        public static string photos_project_title {
            get {
                return ResourceManager.GetString("photos_project_title", resourceCulture);
            }
        }
        
        public static string photos_share_no_photos {
            get {
                return ResourceManager.GetString("photos_share_no_photos", resourceCulture);
            }
        }
        
        public static string issues_photos_menu_title {
            get {
                return ResourceManager.GetString("issues_photos_menu_title", resourceCulture);
            }
        }
        
        public static string notification_permission_title {
            get {
                return ResourceManager.GetString("notification_permission_title", resourceCulture);
            }
        }
        
        public static string notification_no_permission {
            get {
                return ResourceManager.GetString("notification_no_permission", resourceCulture);
            }
        }
        
        public static string starting_text_sync {
            get {
                return ResourceManager.GetString("starting_text_sync", resourceCulture);
            }
        }
        
        public static string starting_text_sync_short {
            get {
                return ResourceManager.GetString("starting_text_sync_short", resourceCulture);
            }
        }
        
        public static string sync_document_left {
            get {
                return ResourceManager.GetString("sync_document_left", resourceCulture);
            }
        }
        
        public static string sync_document_left_plural {
            get {
                return ResourceManager.GetString("sync_document_left_plural", resourceCulture);
            }
        }
        
        public static string sync_document_left_short {
            get {
                return ResourceManager.GetString("sync_document_left_short", resourceCulture);
            }
        }
        
        public static string sync_document_left_short_plural {
            get {
                return ResourceManager.GetString("sync_document_left_short_plural", resourceCulture);
            }
        }
        
        public static string no_indexable_text_short {
            get {
                return ResourceManager.GetString("no_indexable_text_short", resourceCulture);
            }
        }
        
        public static string file_text_not_indexed_short {
            get {
                return ResourceManager.GetString("file_text_not_indexed_short", resourceCulture);
            }
        }
        
        public static string search_disabled_short {
            get {
                return ResourceManager.GetString("search_disabled_short", resourceCulture);
            }
        }
        
        public static string no_indexable_text {
            get {
                return ResourceManager.GetString("no_indexable_text", resourceCulture);
            }
        }
        
        public static string file_text_not_indexed {
            get {
                return ResourceManager.GetString("file_text_not_indexed", resourceCulture);
            }
        }
        
        public static string search_disabled {
            get {
                return ResourceManager.GetString("search_disabled", resourceCulture);
            }
        }
        
        public static string syncing_progress {
            get {
                return ResourceManager.GetString("syncing_progress", resourceCulture);
            }
        }
        
        public static string syncing_progress_warning_ios {
            get {
                return ResourceManager.GetString("syncing_progress_warning_ios", resourceCulture);
            }
        }
        
        public static string syncing_progress_warning_wpf {
            get {
                return ResourceManager.GetString("syncing_progress_warning_wpf", resourceCulture);
            }
        }
        
        public static string search_in_header {
            get {
                return ResourceManager.GetString("search_in_header", resourceCulture);
            }
        }
        
        public static string search_in_clearall {
            get {
                return ResourceManager.GetString("search_in_clearall", resourceCulture);
            }
        }
        
        public static string search_in_documents {
            get {
                return ResourceManager.GetString("search_in_documents", resourceCulture);
            }
        }
        
        public static string search_in_folders {
            get {
                return ResourceManager.GetString("search_in_folders", resourceCulture);
            }
        }
        
        public static string search_in_document_content {
            get {
                return ResourceManager.GetString("search_in_document_content", resourceCulture);
            }
        }

        public static string invalid_value_title {
            get {
                return ResourceManager.GetString("invalid_value_title", resourceCulture);
            }
        }
        
        public static string invalid_value_message {
            get {
                return ResourceManager.GetString("invalid_value_message", resourceCulture);
            }
        }
        
        public static string logout_session_still_active_title {
            get {
                return ResourceManager.GetString("logout_session_still_active_title", resourceCulture);
            }
        }
        
        public static string logout_session_still_active_message {
            get {
                return ResourceManager.GetString("logout_session_still_active_message", resourceCulture);
            }
        }
        
        public static string saving_picture {
            get {
                return ResourceManager.GetString("saving_picture", resourceCulture);
            }
        }
        
        public static string migration_in_progress {
            get {
                return ResourceManager.GetString("migration_in_progress", resourceCulture);
            }
        }
        
        public static string document_not_found_title {
            get {
                return ResourceManager.GetString("document_not_found_title", resourceCulture);
            }
        }
        
        public static string document_not_found_message {
            get {
                return ResourceManager.GetString("document_not_found_message", resourceCulture);
            }
        }
        
        public static string document_not_found {
            get {
                return ResourceManager.GetString("document_not_found", resourceCulture);
            }
        }
        
        public static string moving_offline_data_to_externe_storage {
            get {
                return ResourceManager.GetString("moving_offline_data_to_externe_storage", resourceCulture);
            }
        }
        
        public static string fingerprint {
            get {
                return ResourceManager.GetString("fingerprint", resourceCulture);
            }
        }
        
        public static string biometric_instructions {
            get {
                return ResourceManager.GetString("biometric_instructions", resourceCulture);
            }
        }
        
        public static string biometric_enable {
            get {
                return ResourceManager.GetString("biometric_enable", resourceCulture);
            }
        }
        
        public static string biometric_disable {
            get {
                return ResourceManager.GetString("biometric_disable", resourceCulture);
            }
        }
        
        public static string biometric_prompt_title {
            get {
                return ResourceManager.GetString("biometric_prompt_title", resourceCulture);
            }
        }
        
        public static string biometric_enter_password_prompt_title {
            get {
                return ResourceManager.GetString("biometric_enter_password_prompt_title", resourceCulture);
            }
        }
        
        public static string biometric_enter_password_prompt_message {
            get {
                return ResourceManager.GetString("biometric_enter_password_prompt_message", resourceCulture);
            }
        }
        
        public static string biometric_wrong_password_prompt_title {
            get {
                return ResourceManager.GetString("biometric_wrong_password_prompt_title", resourceCulture);
            }
        }
        
        public static string biometric_wrong_password_prompt_message {
            get {
                return ResourceManager.GetString("biometric_wrong_password_prompt_message", resourceCulture);
            }
        }
        
        public static string sdcard_state_changed_title {
            get {
                return ResourceManager.GetString("sdcard_state_changed_title", resourceCulture);
            }
        }
        
        public static string sdcard_state_changed_unmounted_message {
            get {
                return ResourceManager.GetString("sdcard_state_changed_unmounted_message", resourceCulture);
            }
        }
        
        public static string sdcard_state_changed_mounted_message {
            get {
                return ResourceManager.GetString("sdcard_state_changed_mounted_message", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_arrow_with_text {
            get {
                return ResourceManager.GetString("tooltip_toggle_arrow_with_text", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_multi_select {
            get {
                return ResourceManager.GetString("tooltip_toggle_multi_select", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_cloud {
            get {
                return ResourceManager.GetString("tooltip_toggle_cloud", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_pencil {
            get {
                return ResourceManager.GetString("tooltip_toggle_pencil", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_highlighter {
            get {
                return ResourceManager.GetString("tooltip_toggle_highlighter", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_text {
            get {
                return ResourceManager.GetString("tooltip_toggle_text", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_shapes {
            get {
                return ResourceManager.GetString("tooltip_toggle_shapes", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_hyperlink {
            get {
                return ResourceManager.GetString("tooltip_toggle_hyperlink", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_stamp {
            get {
                return ResourceManager.GetString("tooltip_toggle_stamp", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_count_view {
            get {
                return ResourceManager.GetString("tooltip_toggle_count_view", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_color {
            get {
                return ResourceManager.GetString("tooltip_toggle_color", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_line_style {
            get {
                return ResourceManager.GetString("tooltip_toggle_line_style", resourceCulture);
            }
        }
        
        public static string line_style_solid {
            get {
                return ResourceManager.GetString("line_style_solid", resourceCulture);
            }
        }
        
        public static string line_style_dashed {
            get {
                return ResourceManager.GetString("line_style_dashed", resourceCulture);
            }
        }
        
        public static string line_style_dotted {
            get {
                return ResourceManager.GetString("line_style_dotted", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_issue {
            get {
                return ResourceManager.GetString("tooltip_toggle_issue", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_measure {
            get {
                return ResourceManager.GetString("tooltip_toggle_measure", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_photo {
            get {
                return ResourceManager.GetString("tooltip_toggle_photo", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_smart_link {
            get {
                return ResourceManager.GetString("tooltip_toggle_smart_link", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_layer {
            get {
                return ResourceManager.GetString("tooltip_toggle_layer", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_recently_viewed {
            get {
                return ResourceManager.GetString("tooltip_toggle_recently_viewed", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_filters {
            get {
                return ResourceManager.GetString("tooltip_toggle_filters", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_select {
            get {
                return ResourceManager.GetString("tooltip_toggle_select", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_thumbnail_view {
            get {
                return ResourceManager.GetString("tooltip_toggle_thumbnail_view", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_list_view {
            get {
                return ResourceManager.GetString("tooltip_toggle_list_view", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_line {
            get {
                return ResourceManager.GetString("tooltip_toggle_line", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_area {
            get {
                return ResourceManager.GetString("tooltip_toggle_area", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_scale {
            get {
                return ResourceManager.GetString("tooltip_toggle_scale", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_display_measure {
            get {
                return ResourceManager.GetString("tooltip_toggle_display_measure", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_measure_groups_command {
            get {
                return ResourceManager.GetString("tooltip_toggle_measure_groups_command", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_bring_to_front {
            get {
                return ResourceManager.GetString("tooltip_toggle_bring_to_front", resourceCulture);
            }
        }
        
        public static string tooltip_compare_stack {
            get {
                return ResourceManager.GetString("tooltip_compare_stack", resourceCulture);
            }
        }
        
        public static string tooltip_compare_side_by_side {
            get {
                return ResourceManager.GetString("tooltip_compare_side_by_side", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_locked_mode {
            get {
                return ResourceManager.GetString("tooltip_toggle_locked_mode", resourceCulture);
            }
        }
        
        public static string tooltip_show_previous_result {
            get {
                return ResourceManager.GetString("tooltip_show_previous_result", resourceCulture);
            }
        }
        
        public static string tooltip_show_next_result {
            get {
                return ResourceManager.GetString("tooltip_show_next_result", resourceCulture);
            }
        }
        
        public static string tooltip_toggle_pause_count {
            get {
                return ResourceManager.GetString("tooltip_toggle_pause_count", resourceCulture);
            }
        }
        
        public static string tooltip_close_count_mode {
            get {
                return ResourceManager.GetString("tooltip_close_count_mode", resourceCulture);
            }
        }
        
        public static string tooltip_exit_measure {
            get {
                return ResourceManager.GetString("tooltip_exit_measure", resourceCulture);
            }
        }
        
        public static string tooltip_select_foreground_plan_color {
            get {
                return ResourceManager.GetString("tooltip_select_foreground_plan_color", resourceCulture);
            }
        }
        
        public static string tooltip_select_background_plan_color {
            get {
                return ResourceManager.GetString("tooltip_select_background_plan_color", resourceCulture);
            }
        }
        
        public static string tooltip_parameters {
            get {
                return ResourceManager.GetString("tooltip_parameters", resourceCulture);
            }
        }
    }
}
