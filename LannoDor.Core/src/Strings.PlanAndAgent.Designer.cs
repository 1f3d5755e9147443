namespace LannoDor.Core {
    public partial class Strings {
        
        public static string document_filter_takeoff_label_name {
            get {
                return ResourceManager.GetString("document_filter_takeoff_label_name", resourceCulture);
            }
        }
        
        public static string document_filter_takeoff_tag_name {
            get {
                return ResourceManager.GetString("document_filter_takeoff_tag_name", resourceCulture);
            }
        }
        
        public static string document_filter_hideallannotations {
            get {
                return ResourceManager.GetString("document_filter_hideallannotations", resourceCulture);
            }
        }
        
        public static string document_filter_hidealltakeoffs {
            get {
                return ResourceManager.GetString("document_filter_hidealltakeoffs", resourceCulture);
            }
        }
        
        public static string document_filter_hideallworkflows {
            get {
                return ResourceManager.GetString("document_filter_hideallworkflows", resourceCulture);
            }
        }
        
        public static string document_filter_takeoff_label_value_header {
            get {
                return ResourceManager.GetString("document_filter_takeoff_label_value_header", resourceCulture);
            }
        }
        
        public static string document_filter_takeoff_tag_value_header {
            get {
                return ResourceManager.GetString("document_filter_takeoff_tag_value_header", resourceCulture);
            }
        }
        
        public static string procore_reordered_message {
            get {
                return ResourceManager.GetString("procore_reordered_message", resourceCulture);
            }
        }
        
        public static string learn_more {
            get {
                return ResourceManager.GetString("learn_more", resourceCulture);
            }
        }
        
        public static string procore_reordered_learn_more_url {
            get {
                return ResourceManager.GetString("procore_reordered_learn_more_url", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Area {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Area", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Volume {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Volume", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_PitchedArea {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_PitchedArea", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_PitchedLinear {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_PitchedLinear", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_SurfaceArea {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_SurfaceArea", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Linear {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Linear", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Depth {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Depth", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Rise {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Rise", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Run {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Run", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Angle {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Angle", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_FlatArea {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_FlatArea", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_FlatLinear {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_FlatLinear", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Height {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Height", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Width {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Width", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_DropCount {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_DropCount", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_DropLength {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_DropLength", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Scale {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Scale", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_Multiplier {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_Multiplier", resourceCulture);
            }
        }
        
        public static string GeometryPropertyKey_SegmentWarning {
            get {
                return ResourceManager.GetString("GeometryPropertyKey_SegmentWarning", resourceCulture);
            }
        }
        
        public static string device_compromised_title {
            get {
                return ResourceManager.GetString("device_compromised_title", resourceCulture);
            }
        }
        
        public static string device_compromised_message {
            get {
                return ResourceManager.GetString("device_compromised_message", resourceCulture);
            }
        }
        
        public static string agent_welcome_title {
            get {
                return ResourceManager.GetString("agent_welcome_title", resourceCulture);
            }
        }
        
        public static string agent_welcome_message {
            get {
                return ResourceManager.GetString("agent_welcome_message", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_title {
            get {
                return ResourceManager.GetString("agent_welcome_howto_title", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_tip1 {
            get {
                return ResourceManager.GetString("agent_welcome_howto_tip1", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_tip2 {
            get {
                return ResourceManager.GetString("agent_welcome_howto_tip2", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_tip3 {
            get {
                return ResourceManager.GetString("agent_welcome_howto_tip3", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_tip4 {
            get {
                return ResourceManager.GetString("agent_welcome_howto_tip4", resourceCulture);
            }
        }
        
        public static string agent_welcome_howto_tip5 {
            get {
                return ResourceManager.GetString("agent_welcome_howto_tip5", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_title {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_title", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_example1 {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_example1", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_example2 {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_example2", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_example3 {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_example3", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_example4 {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_example4", resourceCulture);
            }
        }
        
        public static string agent_welcome_tryasking_example5 {
            get {
                return ResourceManager.GetString("agent_welcome_tryasking_example5", resourceCulture);
            }
        }
        
        public static string agent_beta_tag {
            get {
                return ResourceManager.GetString("agent_beta_tag", resourceCulture);
            }
        }
        
        public static string agent_disclaimer {
            get {
                return ResourceManager.GetString("agent_disclaimer", resourceCulture);
            }
        }
        
        public static string agent_message_placeholder {
            get {
                return ResourceManager.GetString("agent_message_placeholder", resourceCulture);
            }
        }
        
        public static string agent_new_chat {
            get {
                return ResourceManager.GetString("agent_new_chat", resourceCulture);
            }
        }
        
        public static string agent_error_message {
            get {
                return ResourceManager.GetString("agent_error_message", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_header {
            get {
                return ResourceManager.GetString("custom_forms_ad_header", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_body {
            get {
                return ResourceManager.GetString("custom_forms_ad_body", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_features {
            get {
                return ResourceManager.GetString("custom_forms_ad_features", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_feature_1 {
            get {
                return ResourceManager.GetString("custom_forms_ad_feature_1", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_feature_2 {
            get {
                return ResourceManager.GetString("custom_forms_ad_feature_2", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_feature_3 {
            get {
                return ResourceManager.GetString("custom_forms_ad_feature_3", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_feature_4 {
            get {
                return ResourceManager.GetString("custom_forms_ad_feature_4", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_more {
            get {
                return ResourceManager.GetString("custom_forms_ad_more", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_live_chat {
            get {
                return ResourceManager.GetString("custom_forms_ad_live_chat", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_call_us {
            get {
                return ResourceManager.GetString("custom_forms_ad_call_us", resourceCulture);
            }
        }
        
        public static string custom_forms_non_admin_call_upgrade_to_pro {
            get {
                return ResourceManager.GetString("custom_forms_non_admin_call_upgrade_to_pro", resourceCulture);
            }
        }
        
        public static string custom_forms_ad_bg {
            get {
                return ResourceManager.GetString("custom_forms_ad_bg", resourceCulture);
            }
        }
        
        public static string plan_ad_header {
            get {
                return ResourceManager.GetString("plan_ad_header", resourceCulture);
            }
        }
        
        public static string plan_ad_body {
            get {
                return ResourceManager.GetString("plan_ad_body", resourceCulture);
            }
        }
        
        public static string plan_ad_features {
            get {
                return ResourceManager.GetString("plan_ad_features", resourceCulture);
            }
        }
        
        public static string plan_ad_feature_1 {
            get {
                return ResourceManager.GetString("plan_ad_feature_1", resourceCulture);
            }
        }
        
        public static string plan_ad_feature_2 {
            get {
                return ResourceManager.GetString("plan_ad_feature_2", resourceCulture);
            }
        }
        
        public static string plan_ad_feature_3 {
            get {
                return ResourceManager.GetString("plan_ad_feature_3", resourceCulture);
            }
        }
        
        public static string plan_ad_feature_4 {
            get {
                return ResourceManager.GetString("plan_ad_feature_4", resourceCulture);
            }
        }
        
        public static string plan_ad_more {
            get {
                return ResourceManager.GetString("plan_ad_more", resourceCulture);
            }
        }
        
        public static string plan_ad_live_chat {
            get {
                return ResourceManager.GetString("plan_ad_live_chat", resourceCulture);
            }
        }
        
        public static string plan_ad_call_us {
            get {
                return ResourceManager.GetString("plan_ad_call_us", resourceCulture);
            }
        }
        
        public static string plan_non_admin_call_upgrade_to_pro {
            get {
                return ResourceManager.GetString("plan_non_admin_call_upgrade_to_pro", resourceCulture);
            }
        }
        
        public static string plan_ad_bg {
            get {
                return ResourceManager.GetString("plan_ad_bg", resourceCulture);
            }
        }
        
        public static string feature_flag_Plan {
            get {
                return ResourceManager.GetString("feature_flag_Plan", resourceCulture);
            }
        }
        
        public static string feature_flag_MarkupLineStyles {
            get {
                return ResourceManager.GetString("feature_flag_MarkupLineStyles", resourceCulture);
            }
        }
        
        public static string navigationmenu_plan {
            get {
                return ResourceManager.GetString("navigationmenu_plan", resourceCulture);
            }
        }
        
        public static string plan_this_week {
            get {
                return ResourceManager.GetString("plan_this_week", resourceCulture);
            }
        }
        
        public static string plan_next_week {
            get {
                return ResourceManager.GetString("plan_next_week", resourceCulture);
            }
        }
        
        public static string plan_in_weeks {
            get {
                return ResourceManager.GetString("plan_in_weeks", resourceCulture);
            }
        }
        
        public static string plan_last_week {
            get {
                return ResourceManager.GetString("plan_last_week", resourceCulture);
            }
        }
        
        public static string plan_weeks_ago {
            get {
                return ResourceManager.GetString("plan_weeks_ago", resourceCulture);
            }
        }
        
        public static string plan_date_format {
            get {
                return ResourceManager.GetString("plan_date_format", resourceCulture);
            }
        }
        
        public static string plan_date_range_format {
            get {
                return ResourceManager.GetString("plan_date_range_format", resourceCulture);
            }
        }
        
        public static string plan_continued_format {
            get {
                return ResourceManager.GetString("plan_continued_format", resourceCulture);
            }
        }
        
        public static string plan_milestone_date_format {
            get {
                return ResourceManager.GetString("plan_milestone_date_format", resourceCulture);
            }
        }
        
        public static string plan_planned_format {
            get {
                return ResourceManager.GetString("plan_planned_format", resourceCulture);
            }
        }
        
        public static string plan_projected_end {
            get {
                return ResourceManager.GetString("plan_projected_end", resourceCulture);
            }
        }
        
        public static string plan_no_tasks_this_week {
            get {
                return ResourceManager.GetString("plan_no_tasks_this_week", resourceCulture);
            }
        }
        
        public static string plan_empty {
            get {
                return ResourceManager.GetString("plan_empty", resourceCulture);
            }
        }
        
        public static string plan_date_range_same_month_format {
            get {
                return ResourceManager.GetString("plan_date_range_same_month_format", resourceCulture);
            }
        }
        
        public static string plan_date_range_cross_year_format {
            get {
                return ResourceManager.GetString("plan_date_range_cross_year_format", resourceCulture);
            }
        }
        
        public static string feature_flag_UndoRedo {
            get {
                return ResourceManager.GetString("feature_flag_UndoRedo", resourceCulture);
            }
        }
        
        public static string tooltip_undo {
            get {
                return ResourceManager.GetString("tooltip_undo", resourceCulture);
            }
        }
        
        public static string tooltip_redo {
            get {
                return ResourceManager.GetString("tooltip_redo", resourceCulture);
            }
        }
        
        public static string feature_flag_CustomMarkupColors {
            get {
                return ResourceManager.GetString("feature_flag_CustomMarkupColors", resourceCulture);
            }
        }
        
        public static string custom_color_open {
            get {
                return ResourceManager.GetString("custom_color_open", resourceCulture);
            }
        }
        
        public static string custom_color_title {
            get {
                return ResourceManager.GetString("custom_color_title", resourceCulture);
            }
        }
        
        public static string custom_color_brightness {
            get {
                return ResourceManager.GetString("custom_color_brightness", resourceCulture);
            }
        }
        
        public static string custom_color_hex {
            get {
                return ResourceManager.GetString("custom_color_hex", resourceCulture);
            }
        }
        
        public static string custom_color_use {
            get {
                return ResourceManager.GetString("custom_color_use", resourceCulture);
            }
        }
    }
}
