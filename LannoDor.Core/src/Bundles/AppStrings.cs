namespace LannoDor.Core.Bundles
{
    /// <summary>
    /// Keys of the Strings resource that screens look up through Localize.
    /// </summary>
    public static class AppStrings
    {
        /// <summary>
        /// Each value must equal its key in the Strings resource exactly; only the value is used in
        /// the lookup, never the constant's name.
        /// </summary>
        public const string Connectivity_errror_message_delete_account = "connectivity_errror_message_delete_account";
        public const string Custom_forms_ad_bg = "custom_forms_ad_bg";
        public const string Custom_forms_draft_form_unavailable = "custom_forms_draft_form_unavailable";
        public const string Custom_forms_drafts = "custom_forms_drafts";
        public const string Custom_forms_empty = "custom_forms_empty";
        public const string Custom_forms_non_admin_call_upgrade_to_pro = "custom_forms_non_admin_call_upgrade_to_pro";
        public const string Menu_item_custom_forms = "menu_item_custom_forms";
        public const string Ok = "ok";
        public const string Progress_loading = "progress_loading";
        public const string Projects = "projects";
    }
}
