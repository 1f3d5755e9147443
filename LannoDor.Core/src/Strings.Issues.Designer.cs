namespace LannoDor.Core {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Exit.
        /// </summary>
        public static string count_exit {
            get {
                return ResourceManager.GetString("count_exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New count group.
        /// </summary>
        public static string count_new_count_group_title {
            get {
                return ResourceManager.GetString("count_new_count_group_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ungroup all counts and create a new count group with all current counts.
        /// </summary>
        public static string count_new_count_group_message {
            get {
                return ResourceManager.GetString("count_new_count_group_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name of group.
        /// </summary>
        public static string count_name_group {
            get {
                return ResourceManager.GetString("count_name_group", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resize.
        /// </summary>
        public static string count_resize_title {
            get {
                return ResourceManager.GetString("count_resize_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle to resize the count symbol.
        /// </summary>
        public static string count_resize_message {
            get {
                return ResourceManager.GetString("count_resize_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Counts.
        /// </summary>
        public static string count_delete_title {
            get {
                return ResourceManager.GetString("count_delete_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove your selected counts.
        /// </summary>
        public static string count_delete_message {
            get {
                return ResourceManager.GetString("count_delete_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &apos;v.&apos;[RevisionNumber].
        /// </summary>
        public static string displayable_revision_pattern_short {
            get {
                return ResourceManager.GetString("displayable_revision_pattern_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &apos;V.&apos;[RevisionNumber].&apos; - &apos;[RevisionName].
        /// </summary>
        public static string displayable_revision_pattern_long {
            get {
                return ResourceManager.GetString("displayable_revision_pattern_long", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group name.
        /// </summary>
        public static string count_export_groupname {
            get {
                return ResourceManager.GetString("count_export_groupname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Counts Count.
        /// </summary>
        public static string count_export_count {
            get {
                return ResourceManager.GetString("count_export_count", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LannoDor Export Counts.
        /// </summary>
        public static string count_export_title {
            get {
                return ResourceManager.GetString("count_export_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Counts exported from LannoDor.
        /// </summary>
        public static string count_mailsubject {
            get {
                return ResourceManager.GetString("count_mailsubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please find as attachment the exported counts as a CSV file.
        /// </summary>
        public static string count_mailbody {
            get {
                return ResourceManager.GetString("count_mailbody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Address.
        /// </summary>
        public static string count_enteremailtitle {
            get {
                return ResourceManager.GetString("count_enteremailtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry the email address to send the exported counts to.
        /// </summary>
        public static string count_enteremailmessage {
            get {
                return ResourceManager.GetString("count_enteremailmessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group Name.
        /// </summary>
        public static string measuregroup_export_groupname {
            get {
                return ResourceManager.GetString("measuregroup_export_groupname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement name.
        /// </summary>
        public static string measuregroup_export_measurename {
            get {
                return ResourceManager.GetString("measuregroup_export_measurename", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale.
        /// </summary>
        public static string measuregroup_export_scale {
            get {
                return ResourceManager.GetString("measuregroup_export_scale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Segment name.
        /// </summary>
        public static string measuregroup_export_segmentname {
            get {
                return ResourceManager.GetString("measuregroup_export_segmentname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Segment length.
        /// </summary>
        public static string measuregroup_export_segmentlength {
            get {
                return ResourceManager.GetString("measuregroup_export_segmentlength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perimeter.
        /// </summary>
        public static string measuregroup_export_perimeter {
            get {
                return ResourceManager.GetString("measuregroup_export_perimeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Area.
        /// </summary>
        public static string measuregroup_export_area {
            get {
                return ResourceManager.GetString("measuregroup_export_area", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Surface Area.
        /// </summary>
        public static string measuregroup_export_surface {
            get {
                return ResourceManager.GetString("measuregroup_export_surface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Surface Area (with floor).
        /// </summary>
        public static string measuregroup_export_surfaceandfloor {
            get {
                return ResourceManager.GetString("measuregroup_export_surfaceandfloor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Surface Area Total.
        /// </summary>
        public static string measuregroup_export_surfacetotal {
            get {
                return ResourceManager.GetString("measuregroup_export_surfacetotal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volume.
        /// </summary>
        public static string measuregroup_export_volume {
            get {
                return ResourceManager.GetString("measuregroup_export_volume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Height.
        /// </summary>
        public static string measuregroup_export_height {
            get {
                return ResourceManager.GetString("measuregroup_export_height", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exclude Measurements.
        /// </summary>
        public static string measuregroup_export_excludemeasure {
            get {
                return ResourceManager.GetString("measuregroup_export_excludemeasure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Added Measurements.
        /// </summary>
        public static string measuregroup_export_addedmeasure {
            get {
                return ResourceManager.GetString("measuregroup_export_addedmeasure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Substracted Measurements.
        /// </summary>
        public static string measuregroup_export_substractedmeasure {
            get {
                return ResourceManager.GetString("measuregroup_export_substractedmeasure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LannoDor Export Measurements.
        /// </summary>
        public static string measuregroup_export_title {
            get {
                return ResourceManager.GetString("measuregroup_export_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurements exported from LannoDor.
        /// </summary>
        public static string measuregroup_mailsubject {
            get {
                return ResourceManager.GetString("measuregroup_mailsubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Address.
        /// </summary>
        public static string measuregroup_enteremailtitle {
            get {
                return ResourceManager.GetString("measuregroup_enteremailtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry the email address to send the exported measurements to.
        /// </summary>
        public static string measuregroup_enteremailmessage {
            get {
                return ResourceManager.GetString("measuregroup_enteremailmessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please find as attachment the exported measurements as a CSV file..
        /// </summary>
        public static string measuregroup_mailbody {
            get {
                return ResourceManager.GetString("measuregroup_mailbody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measure.
        /// </summary>
        public static string measuregroup_measure {
            get {
                return ResourceManager.GetString("measuregroup_measure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Totals.
        /// </summary>
        public static string measuregroup_m_totals {
            get {
                return ResourceManager.GetString("measuregroup_m_totals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group Totals.
        /// </summary>
        public static string measuregroup_mg_totals {
            get {
                return ResourceManager.GetString("measuregroup_mg_totals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Displayed Layers.
        /// </summary>
        public static string layer_export_title {
            get {
                return ResourceManager.GetString("layer_export_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Would you like to save the layers shown on the screen or share them via email? Please note that if you opt for email, the word &apos;export&apos; will be include in the title for clarity..
        /// </summary>
        public static string layer_export_prompt {
            get {
                return ResourceManager.GetString("layer_export_prompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save to File.
        /// </summary>
        public static string layer_export_file {
            get {
                return ResourceManager.GetString("layer_export_file", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share summary via email.
        /// </summary>
        public static string layer_export_email {
            get {
                return ResourceManager.GetString("layer_export_email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layers exported from LannoDor.
        /// </summary>
        public static string layer_mailsubject {
            get {
                return ResourceManager.GetString("layer_mailsubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Address.
        /// </summary>
        public static string layer_enteremailtitle {
            get {
                return ResourceManager.GetString("layer_enteremailtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry the email address to send the exported layers to.
        /// </summary>
        public static string layer_enteremailmessage {
            get {
                return ResourceManager.GetString("layer_enteremailmessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please find as attachment the exported layers as a CSV file.
        /// </summary>
        public static string layer_mailbody {
            get {
                return ResourceManager.GetString("layer_mailbody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Name.
        /// </summary>
        public static string layer_export_layername {
            get {
                return ResourceManager.GetString("layer_export_layername", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Owner last name.
        /// </summary>
        public static string layer_export_layer_owner_lastname {
            get {
                return ResourceManager.GetString("layer_export_layer_owner_lastname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Owner first name.
        /// </summary>
        public static string layer_export_layer_owner_firstname {
            get {
                return ResourceManager.GetString("layer_export_layer_owner_firstname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Owner email.
        /// </summary>
        public static string layer_export_layer_owner_email {
            get {
                return ResourceManager.GetString("layer_export_layer_owner_email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Share Type.
        /// </summary>
        public static string layer_export_layer_share_type {
            get {
                return ResourceManager.GetString("layer_export_layer_share_type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer Shared With.
        /// </summary>
        public static string layer_export_layer_shared_with {
            get {
                return ResourceManager.GetString("layer_export_layer_shared_with", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group.
        /// </summary>
        public static string layer_export_group {
            get {
                return ResourceManager.GetString("layer_export_group", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Public.
        /// </summary>
        public static string layer_export_public {
            get {
                return ResourceManager.GetString("layer_export_public", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Public (Write).
        /// </summary>
        public static string layer_export_public_write {
            get {
                return ResourceManager.GetString("layer_export_public_write", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Private.
        /// </summary>
        public static string layer_export_private {
            get {
                return ResourceManager.GetString("layer_export_private", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare &amp; Measure.
        /// </summary>
        public static string compare_title {
            get {
                return ResourceManager.GetString("compare_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose.
        /// </summary>
        public static string compare_choosesheet {
            get {
                return ResourceManager.GetString("compare_choosesheet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Document.
        /// </summary>
        public static string compare_document {
            get {
                return ResourceManager.GetString("compare_document", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare.
        /// </summary>
        public static string compare_compare {
            get {
                return ResourceManager.GetString("compare_compare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exit.
        /// </summary>
        public static string compare_exit {
            get {
                return ResourceManager.GetString("compare_exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle showing the document revisions.
        /// </summary>
        public static string compare_revision_toggle {
            get {
                return ResourceManager.GetString("compare_revision_toggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare &amp; Measure.
        /// </summary>
        public static string compare_page_title {
            get {
                return ResourceManager.GetString("compare_page_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select two sheets to compare.
        /// </summary>
        public static string compare_page_placeholder {
            get {
                return ResourceManager.GetString("compare_page_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Oops.
        /// </summary>
        public static string compare_page_error_title {
            get {
                return ResourceManager.GetString("compare_page_error_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The document can&apos;t be compared.
        /// </summary>
        public static string compare_page_error {
            get {
                return ResourceManager.GetString("compare_page_error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to values.
        /// </summary>
        public static string compare_page_values {
            get {
                return ResourceManager.GetString("compare_page_values", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading document pages.
        /// </summary>
        public static string compare_loading_tiles {
            get {
                return ResourceManager.GetString("compare_loading_tiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sheets are not aligned. Please use the touch gestures to manually align them.
        /// </summary>
        public static string compare_align_toast {
            get {
                return ResourceManager.GetString("compare_align_toast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Touch two corresponding features in the drawing and enter its real measurement to compare to.
        /// </summary>
        public static string compare_align_text {
            get {
                return ResourceManager.GetString("compare_align_text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share result via.
        /// </summary>
        public static string compare_share_title {
            get {
                return ResourceManager.GetString("compare_share_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Retry.
        /// </summary>
        public static string offline_retry_button {
            get {
                return ResourceManager.GetString("offline_retry_button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear all.
        /// </summary>
        public static string document_filter_clearall {
            get {
                return ResourceManager.GetString("document_filter_clearall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide all.
        /// </summary>
        public static string document_filter_hideall {
            get {
                return ResourceManager.GetString("document_filter_hideall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide all except mine.
        /// </summary>
        public static string document_filter_hideallexceptmine {
            get {
                return ResourceManager.GetString("document_filter_hideallexceptmine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide all issues.
        /// </summary>
        public static string document_filter_hideallissues {
            get {
                return ResourceManager.GetString("document_filter_hideallissues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show closed issues.
        /// </summary>
        public static string document_filter_showclosedissues {
            get {
                return ResourceManager.GetString("document_filter_showclosedissues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status.
        /// </summary>
        public static string document_filter_status {
            get {
                return ResourceManager.GetString("document_filter_status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List.
        /// </summary>
        public static string document_filter_list {
            get {
                return ResourceManager.GetString("document_filter_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Location.
        /// </summary>
        public static string document_filter_location {
            get {
                return ResourceManager.GetString("document_filter_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Category.
        /// </summary>
        public static string document_filter_category {
            get {
                return ResourceManager.GetString("document_filter_category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assignee.
        /// </summary>
        public static string document_filter_assignee {
            get {
                return ResourceManager.GetString("document_filter_assignee", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Priority.
        /// </summary>
        public static string document_filter_priority {
            get {
                return ResourceManager.GetString("document_filter_priority", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recent Changes.
        /// </summary>
        public static string document_filter_recentchanges {
            get {
                return ResourceManager.GetString("document_filter_recentchanges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Markups.
        /// </summary>
        public static string document_filter_markups {
            get {
                return ResourceManager.GetString("document_filter_markups", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Issues.
        /// </summary>
        public static string document_filter_issues {
            get {
                return ResourceManager.GetString("document_filter_issues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filters.
        /// </summary>
        public static string document_filter_header {
            get {
                return ResourceManager.GetString("document_filter_header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All.
        /// </summary>
        public static string document_filter_all_masculine {
            get {
                return ResourceManager.GetString("document_filter_all_masculine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All.
        /// </summary>
        public static string document_filter_all_feminine {
            get {
                return ResourceManager.GetString("document_filter_all_feminine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filters.
        /// </summary>
        public static string workflow_filter_header {
            get {
                return ResourceManager.GetString("workflow_filter_header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filters.
        /// </summary>
        public static string workflow_history_filter_header {
            get {
                return ResourceManager.GetString("workflow_history_filter_header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A new version of LannoDor is up for download. Update now ?.
        /// </summary>
        public static string autoupdate_update_available {
            get {
                return ResourceManager.GetString("autoupdate_update_available", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update available.
        /// </summary>
        public static string autoupdate_update_available_title {
            get {
                return ResourceManager.GetString("autoupdate_update_available_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update.
        /// </summary>
        public static string autoupdate_update {
            get {
                return ResourceManager.GetString("autoupdate_update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tomorrow.
        /// </summary>
        public static string autoupdate_tomorrow {
            get {
                return ResourceManager.GetString("autoupdate_tomorrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download.
        /// </summary>
        public static string autoupdate_download {
            get {
                return ResourceManager.GetString("autoupdate_download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update required.
        /// </summary>
        public static string update_required_title {
            get {
                return ResourceManager.GetString("update_required_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have a new version of the LannoDor app available for download. You must update to access your projects.Please click the &quot;Update&quot; button to complete this update..
        /// </summary>
        public static string update_required_description {
            get {
                return ResourceManager.GetString("update_required_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have a new version of the LannoDor app available for download. You must update to access your projects.Please CLOSE the application and open the Play Store to complete this update..
        /// </summary>
        public static string update_required_description_close {
            get {
                return ResourceManager.GetString("update_required_description_close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please contact your administrator for assistance..
        /// </summary>
        public static string update_required_contact_admin {
            get {
                return ResourceManager.GetString("update_required_contact_admin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have exceeded the number's of images you are allow to pick..
        /// </summary>
        public static string imagepicker_error_maximumimages {
            get {
                return ResourceManager.GetString("imagepicker_error_maximumimages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pick photos.
        /// </summary>
        public static string imagepicker_pickphotos {
            get {
                return ResourceManager.GetString("imagepicker_pickphotos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select album.
        /// </summary>
        public static string imagepicker_selectalbum {
            get {
                return ResourceManager.GetString("imagepicker_selectalbum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading image thumbnails.
        /// </summary>
        public static string imagepicker_loadingmessage {
            get {
                return ResourceManager.GetString("imagepicker_loadingmessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test.
        /// </summary>
        public static string photooverlay_takephoto {
            get {
                return ResourceManager.GetString("photooverlay_takephoto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Border.
        /// </summary>
        public static string text_border {
            get {
                return ResourceManager.GetString("text_border", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information.
        /// </summary>
        public static string text_information {
            get {
                return ResourceManager.GetString("text_information", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Background.
        /// </summary>
        public static string text_background {
            get {
                return ResourceManager.GetString("text_background", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort by.
        /// </summary>
        public static string issues_sortby {
            get {
                return ResourceManager.GetString("issues_sortby", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due Date.
        /// </summary>
        public static string issues_sortbyduedate {
            get {
                return ResourceManager.GetString("issues_sortbyduedate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due Dt.
        /// </summary>
        public static string issues_sortbyduedate_short {
            get {
                return ResourceManager.GetString("issues_sortbyduedate_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ID.
        /// </summary>
        public static string issues_sortbyid {
            get {
                return ResourceManager.GetString("issues_sortbyid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Id.
        /// </summary>
        public static string issues_sortbyid_short {
            get {
                return ResourceManager.GetString("issues_sortbyid_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group by status.
        /// </summary>
        public static string issues_groupbystatus {
            get {
                return ResourceManager.GetString("issues_groupbystatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status.
        /// </summary>
        public static string issues_groupbystatus_short {
            get {
                return ResourceManager.GetString("issues_groupbystatus_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New request.
        /// </summary>
        public static string issues_create_title {
            get {
                return ResourceManager.GetString("issues_create_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select type of request.
        /// </summary>
        public static string issues_selectcategory_subtitle {
            get {
                return ResourceManager.GetString("issues_selectcategory_subtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string IssueStatus_None {
            get {
                return ResourceManager.GetString("IssueStatus_None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string IssueStatus_Open {
            get {
                return ResourceManager.GetString("IssueStatus_Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned.
        /// </summary>
        public static string IssueStatus_InProgress {
            get {
                return ResourceManager.GetString("IssueStatus_InProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed.
        /// </summary>
        public static string IssueStatus_PendingValidation {
            get {
                return ResourceManager.GetString("IssueStatus_PendingValidation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Closed.
        /// </summary>
        public static string IssueStatus_Closed {
            get {
                return ResourceManager.GetString("IssueStatus_Closed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Details.
        /// </summary>
        public static string issues_details_title {
            get {
                return ResourceManager.GetString("issues_details_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request #.
        /// </summary>
        public static string issues_details_title_id {
            get {
                return ResourceManager.GetString("issues_details_title_id", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request ID.
        /// </summary>
        public static string issues_title_list {
            get {
                return ResourceManager.GetString("issues_title_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Photos.
        /// </summary>
        public static string issues_title_photos {
            get {
                return ResourceManager.GetString("issues_title_photos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attached Files.
        /// </summary>
        public static string issues_title_files {
            get {
                return ResourceManager.GetString("issues_title_files", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status.
        /// </summary>
        public static string issues_title_status {
            get {
                return ResourceManager.GetString("issues_title_status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requested By.
        /// </summary>
        public static string issues_title_createdby {
            get {
                return ResourceManager.GetString("issues_title_createdby", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned To.
        /// </summary>
        public static string issues_title_assigned {
            get {
                return ResourceManager.GetString("issues_title_assigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Priority.
        /// </summary>
        public static string issues_title_priority {
            get {
                return ResourceManager.GetString("issues_title_priority", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due Date.
        /// </summary>
        public static string issues_title_duedate {
            get {
                return ResourceManager.GetString("issues_title_duedate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cost Impact.
        /// </summary>
        public static string issues_title_costimpact {
            get {
                return ResourceManager.GetString("issues_title_costimpact", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Schedule Impact.
        /// </summary>
        public static string issues_title_schedule {
            get {
                return ResourceManager.GetString("issues_title_schedule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to History.
        /// </summary>
        public static string issues_title_history {
            get {
                return ResourceManager.GetString("issues_title_history", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Location.
        /// </summary>
        public static string issues_title_location {
            get {
                return ResourceManager.GetString("issues_title_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Description.
        /// </summary>
        public static string issues_placeholder_description {
            get {
                return ResourceManager.GetString("issues_placeholder_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit request category.
        /// </summary>
        public static string issues_edit_category {
            get {
                return ResourceManager.GetString("issues_edit_category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit request location.
        /// </summary>
        public static string issues_edit_location {
            get {
                return ResourceManager.GetString("issues_edit_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit request {0}.
        /// </summary>
        public static string issues_edit_custom_value {
            get {
                return ResourceManager.GetString("issues_edit_custom_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request category.
        /// </summary>
        public static string issues_create_category {
            get {
                return ResourceManager.GetString("issues_create_category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request location.
        /// </summary>
        public static string issues_create_location {
            get {
                return ResourceManager.GetString("issues_create_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request {0}.
        /// </summary>
        public static string issues_create_custom_value {
            get {
                return ResourceManager.GetString("issues_create_custom_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Request assignees.
        /// </summary>
        public static string issues_select_assignees {
            get {
                return ResourceManager.GetString("issues_select_assignees", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View assignee filters.
        /// </summary>
        public static string issues_view_assignees {
            get {
                return ResourceManager.GetString("issues_view_assignees", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activate this to only show requests of selected assignees.
        /// </summary>
        public static string issues_show_assignees_only {
            get {
                return ResourceManager.GetString("issues_show_assignees_only", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select multiple lists to organize requests.
        /// </summary>
        public static string issues_select_list {
            get {
                return ResourceManager.GetString("issues_select_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request locations.
        /// </summary>
        public static string issues_select_location {
            get {
                return ResourceManager.GetString("issues_select_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select {0}.
        /// </summary>
        public static string issues_select_custom_value {
            get {
                return ResourceManager.GetString("issues_select_custom_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request priority.
        /// </summary>
        public static string issues_select_priority {
            get {
                return ResourceManager.GetString("issues_select_priority", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request category.
        /// </summary>
        public static string issues_select_category {
            get {
                return ResourceManager.GetString("issues_select_category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit request lists.
        /// </summary>
        public static string issues_edit_list {
            get {
                return ResourceManager.GetString("issues_edit_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select request lists.
        /// </summary>
        public static string issues_create_list {
            get {
                return ResourceManager.GetString("issues_create_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Title of Request.
        /// </summary>
        public static string issues_title_placeholder {
            get {
                return ResourceManager.GetString("issues_title_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Details of Request.
        /// </summary>
        public static string issues_description_placeholder {
            get {
                return ResourceManager.GetString("issues_description_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete category.
        /// </summary>
        public static string issues_category_delete_title {
            get {
                return ResourceManager.GetString("issues_category_delete_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the Request category?.
        /// </summary>
        public static string issues_category_delete_message {
            get {
                return ResourceManager.GetString("issues_category_delete_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete list.
        /// </summary>
        public static string issues_list_delete_title {
            get {
                return ResourceManager.GetString("issues_list_delete_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete location.
        /// </summary>
        public static string issues_location_delete_title {
            get {
                return ResourceManager.GetString("issues_location_delete_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete {0}.
        /// </summary>
        public static string issues_custom_value_delete_title {
            get {
                return ResourceManager.GetString("issues_custom_value_delete_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the Request list?.
        /// </summary>
        public static string issues_list_delete_message {
            get {
                return ResourceManager.GetString("issues_list_delete_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the location?.
        /// </summary>
        public static string issues_location_delete_message {
            get {
                return ResourceManager.GetString("issues_location_delete_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the {0}?.
        /// </summary>
        public static string issues_custom_value_delete_message {
            get {
                return ResourceManager.GetString("issues_custom_value_delete_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new list.
        /// </summary>
        public static string issues_createnew_list {
            get {
                return ResourceManager.GetString("issues_createnew_list", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new location.
        /// </summary>
        public static string issues_createnew_location {
            get {
                return ResourceManager.GetString("issues_createnew_location", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new {0}.
        /// </summary>
        public static string issues_create_new_custom_value {
            get {
                return ResourceManager.GetString("issues_create_new_custom_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new category.
        /// </summary>
        public static string issues_createnew_category {
            get {
                return ResourceManager.GetString("issues_createnew_category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new Request.
        /// </summary>
        public static string issues_createnew_issue {
            get {
                return ResourceManager.GetString("issues_createnew_issue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests Assigned To Me.
        /// </summary>
        public static string IssueGeneral_AssignedToMe {
            get {
                return ResourceManager.GetString("IssueGeneral_AssignedToMe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests Requested By Me.
        /// </summary>
        public static string IssueGeneral_CreatedByMe {
            get {
                return ResourceManager.GetString("IssueGeneral_CreatedByMe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Flagged Requests.
        /// </summary>
        public static string IssueGeneral_FlaggedIssues {
            get {
                return ResourceManager.GetString("IssueGeneral_FlaggedIssues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests I Can Complete.
        /// </summary>
        public static string IssueGeneral_ItemsICanComplete {
            get {
                return ResourceManager.GetString("IssueGeneral_ItemsICanComplete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests for Document.
        /// </summary>
        public static string issues_document_title {
            get {
                return ResourceManager.GetString("issues_document_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests for Folder.
        /// </summary>
        public static string issues_folder_title {
            get {
                return ResourceManager.GetString("issues_folder_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requests for Project.
        /// </summary>
        public static string issues_project_title {
            get {
                return ResourceManager.GetString("issues_project_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Cost Impact.
        /// </summary>
        public static string issues_placeholder_costimpact {
            get {
                return ResourceManager.GetString("issues_placeholder_costimpact", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Schedule Impact.
        /// </summary>
        public static string issues_placeholder_schedule {
            get {
                return ResourceManager.GetString("issues_placeholder_schedule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string issues_clear {
            get {
                return ResourceManager.GetString("issues_clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to people.
        /// </summary>
        public static string issue_assignees {
            get {
                return ResourceManager.GetString("issue_assignees", resourceCulture);
            }
        }
        
        public static string x_day {
            get {
                return ResourceManager.GetString("x_day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} days.
        /// </summary>
        public static string x_days {
            get {
                return ResourceManager.GetString("x_days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to day.
        /// </summary>
        public static string day {
            get {
                return ResourceManager.GetString("day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to days.
        /// </summary>
        public static string days {
            get {
                return ResourceManager.GetString("days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unspecified.
        /// </summary>
        public static string unspecified {
            get {
                return ResourceManager.GetString("unspecified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Created!.
        /// </summary>
        public static string toast_issue_created {
            get {
                return ResourceManager.GetString("toast_issue_created", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request deleted!.
        /// </summary>
        public static string toast_issue_deleted {
            get {
                return ResourceManager.GetString("toast_issue_deleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to create a new request!.
        /// </summary>
        public static string toast_issue_create {
            get {
                return ResourceManager.GetString("toast_issue_create", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to REQ.
        /// </summary>
        public static string issue_category_acronym {
            get {
                return ResourceManager.GetString("issue_category_acronym", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request #{0}.
        /// </summary>
        public static string issue_title {
            get {
                return ResourceManager.GetString("issue_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to and.
        /// </summary>
        public static string and {
            get {
                return ResourceManager.GetString("and", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter Value.
        /// </summary>
        public static string enter_value {
            get {
                return ResourceManager.GetString("enter_value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request category not found at the current environment. Please select the correct environment to proceed..
        /// </summary>
        public static string issues_category_not_found {
            get {
                return ResourceManager.GetString("issues_category_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request not found at the current environment. Please select the correct environment to proceed..
        /// </summary>
        public static string issues_issue_not_found {
            get {
                return ResourceManager.GetString("issues_issue_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assignee not found at the current environment. Please select the correct environment to proceed..
        /// </summary>
        public static string issues_assignee_not_found {
            get {
                return ResourceManager.GetString("issues_assignee_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are not allowed to assign Requests to a viewer..
        /// </summary>
        public static string issues_cannot_assign_a_viewer {
            get {
                return ResourceManager.GetString("issues_cannot_assign_a_viewer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are not allowed to assign Requests to other people..
        /// </summary>
        public static string issues_cannot_assign_someone_else {
            get {
                return ResourceManager.GetString("issues_cannot_assign_someone_else", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request category is not found at the current environment. Please select the correct environment to proceed..
        /// </summary>
        public static string issues_issue_category_not_found {
            get {
                return ResourceManager.GetString("issues_issue_category_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request list is not found at the current environment. Please select the correct environment to proceed..
        /// </summary>
        public static string issues_issue_list_not_found {
            get {
                return ResourceManager.GetString("issues_issue_list_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to History.
        /// </summary>
        public static string issues_history_title {
            get {
                return ResourceManager.GetString("issues_history_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter.
        /// </summary>
        public static string issues_listfilterpopup_title {
            get {
                return ResourceManager.GetString("issues_listfilterpopup_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to History.
        /// </summary>
        public static string issues_historydetail_title {
            get {
                return ResourceManager.GetString("issues_historydetail_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unassigned.
        /// </summary>
        public static string issues_unassigned {
            get {
                return ResourceManager.GetString("issues_unassigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MM-dd-yyyy.
        /// </summary>
        public static string issues_duedate_dateformat {
            get {
                return ResourceManager.GetString("issues_duedate_dateformat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request Filters.
        /// </summary>
        public static string issues_filters_title {
            get {
                return ResourceManager.GetString("issues_filters_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading requests (closed).
        /// </summary>
        public static string issues_loading_closed {
            get {
                return ResourceManager.GetString("issues_loading_closed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Request.
        /// </summary>
        public static string issues_close_title {
            get {
                return ResourceManager.GetString("issues_close_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select a reason for this action..
        /// </summary>
        public static string issues_close_subtitle {
            get {
                return ResourceManager.GetString("issues_close_subtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Done.
        /// </summary>
        public static string CloseReasonOptions_Done {
            get {
                return ResourceManager.GetString("CloseReasonOptions_Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not an issue.
        /// </summary>
        public static string CloseReasonOptions_NonIssue {
            get {
                return ResourceManager.GetString("CloseReasonOptions_NonIssue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate.
        /// </summary>
        public static string CloseReasonOptions_Duplicate {
            get {
                return ResourceManager.GetString("CloseReasonOptions_Duplicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other.
        /// </summary>
        public static string CloseReasonOptions_Other {
            get {
                return ResourceManager.GetString("CloseReasonOptions_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select a reason for this action..
        /// </summary>
        public static string issues_close_other_placeholder {
            get {
                return ResourceManager.GetString("issues_close_other_placeholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reopen Request.
        /// </summary>
        public static string issues_reopen_title {
            get {
                return ResourceManager.GetString("issues_reopen_title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to proceed?.
        /// </summary>
        public static string issues_reopen_confirm {
            get {
                return ResourceManager.GetString("issues_reopen_confirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proceed.
        /// </summary>
        public static string issues_reopen_positive_button {
            get {
                return ResourceManager.GetString("issues_reopen_positive_button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accepted.
        /// </summary>
        public static string history_IssueAccepted {
            get {
                return ResourceManager.GetString("history_IssueAccepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rejected.
        /// </summary>
        public static string history_IssueRejected {
            get {
                return ResourceManager.GetString("history_IssueRejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created.
        /// </summary>
        public static string history_IssueCreated {
            get {
                return ResourceManager.GetString("history_IssueCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleted.
        /// </summary>
        public static string history_IssueDeleted {
            get {
                return ResourceManager.GetString("history_IssueDeleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sent Back.
        /// </summary>
        public static string history_IssueSentBack {
            get {
                return ResourceManager.GetString("history_IssueSentBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accepted and Sent Back.
        /// </summary>
        public static string history_IssueAcceptedSentBack {
            get {
                return ResourceManager.GetString("history_IssueAcceptedSentBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed.
        /// </summary>
        public static string history_IssueCompleted {
            get {
                return ResourceManager.GetString("history_IssueCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Retracted.
        /// </summary>
        public static string history_IssueRetracted {
            get {
                return ResourceManager.GetString("history_IssueRetracted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PulledBack.
        /// </summary>
        public static string history_IssuePulledBack {
            get {
                return ResourceManager.GetString("history_IssuePulledBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Validated.
        /// </summary>
        public static string history_IssueValidated {
            get {
                return ResourceManager.GetString("history_IssueValidated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Closed.
        /// </summary>
        public static string history_IssueClosed {
            get {
                return ResourceManager.GetString("history_IssueClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reopened.
        /// </summary>
        public static string history_IssueReopened {
            get {
                return ResourceManager.GetString("history_IssueReopened", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moved.
        /// </summary>
        public static string history_IssueMoved {
            get {
                return ResourceManager.GetString("history_IssueMoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request #.
        /// </summary>
        public static string issues_number_id {
            get {
                return ResourceManager.GetString("issues_number_id", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Type.
        /// </summary>
        public static string history_TypeChanged {
            get {
                return ResourceManager.GetString("history_TypeChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Category.
        /// </summary>
        public static string history_CategoryChanged {
            get {
                return ResourceManager.GetString("history_CategoryChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Priority.
        /// </summary>
        public static string history_PriorityChanged {
            get {
                return ResourceManager.GetString("history_PriorityChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Description.
        /// </summary>
        public static string history_DescriptionChanged {
            get {
                return ResourceManager.GetString("history_DescriptionChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Due Date.
        /// </summary>
        public static string history_DueDateChanged {
            get {
                return ResourceManager.GetString("history_DueDateChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Cost Impact.
        /// </summary>
        public static string history_CostImpactChanged {
            get {
                return ResourceManager.GetString("history_CostImpactChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed Schedule Impact.
        /// </summary>
        public static string history_ScheduleImpactChanged {
            get {
                return ResourceManager.GetString("history_ScheduleImpactChanged", resourceCulture);
            }
        }
    }
}
