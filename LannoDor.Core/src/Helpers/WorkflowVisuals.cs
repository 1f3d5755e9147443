using System;
using System.Globalization;
using System.Linq;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.History;
using LannoDor.Core.Combiner;

namespace LannoDor.Core.Helpers
{
    /// <summary>
    /// Pure mappings from workflow domain concepts to their visual identity: icon names
    /// and resource color keys. No platform types.
    /// </summary>
    public static class WorkflowVisuals
    {
        /// <summary>Fallback icon for standard types that are not read-only.</summary>
        public const string DefaultTypeIcon = "icon_workflow";

        /// <summary>Neutral grey fill used for the pin when no valid status fill is set.</summary>
        public const string PillFallbackFill = "#E0E0E0";

        /// <summary>Neutral darker grey outline for the pin when neither status border nor status fill is set.</summary>
        public const string PillFallbackBorder = "#BDBDBD";

        /// <summary>How much each R/G/B channel is reduced to derive a darker border from a fill (0-255 scale).</summary>
        private const int PillBorderDarkenAmount = 77;

        /// <summary>
        /// Icon name for the type's glyph. Read-only standard types use a localized name derived
        /// from their singular name; other standard types use the default; RFI has its own glyph.
        /// </summary>
        public static string TypeIconName(WorkflowType? type, Func<string, string> localize)
            => type?.Type switch
            {
                ProjectWorkflowHardType.Standard when type.IsReadOnly =>
                    localize("icon_workflow_" + type.NameSingular.Replace(" ", "_").ToLowerInvariant()),
                ProjectWorkflowHardType.Standard => DefaultTypeIcon,
                ProjectWorkflowHardType.Rfi => "iconRFI",
                _ => string.Empty
            };

        /// <summary>Color for a status type.</summary>
        public static string StatusTypeColorName(ProjectWorkflowStatusType statusType)
            => statusType switch
            {
                ProjectWorkflowStatusType.Closed => "success",
                ProjectWorkflowStatusType.OnAction => "warning",
                ProjectWorkflowStatusType.Draft => "gray-700",
                _ => "gray-600"
            };

        /// <summary>
        /// Fill + border to draw a pin from #AARRGGBB / #RRGGBB values. The fill falls back to
        /// PillFallbackFill. The border prefers the explicit border, then a darker shade of the
        /// fill, then PillFallbackBorder.
        /// </summary>
        public static (string? Fill, string? Border) PillColors(string? fill, string? border)
        {
            // The original fill string is returned when it is valid, so its #RRGGBB or #AARRGGBB
            // form is kept.
            var parsedFill = ParseHex(fill);
            var outlineFill = parsedFill.HasValue ? fill : PillFallbackFill;

            // A valid explicit border always wins, even when the fill is invalid.
            if (ParseHex(border).HasValue)
                return (outlineFill, border);

            if (!parsedFill.HasValue)
                return (outlineFill, PillFallbackBorder);

            // A darkened border keeps the same string length as the fill: 9 characters includes
            // alpha, 7 does not.
            return (outlineFill, Darken(parsedFill.Value, fill!.Length > 7));
        }

        /// <summary>Parse #AARRGGBB / #RRGGBB into an ARGB uint (#RRGGBB gets full opacity); null if unset or invalid.</summary>
        private static uint? ParseHex(string? hex)
        {
            // Only a '#' followed by exactly 6 or 8 characters is accepted. Named colours or a
            // missing '#' count as unset.
            if (string.IsNullOrWhiteSpace(hex) || hex![0] != '#' || (hex.Length != 7 && hex.Length != 9))
                return null;

            if (!uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                return null;

            // The 6-digit form gets alpha FF, so #336699 becomes 0xFF336699.
            return hex.Length == 7 ? value | 0xFF000000 : value;
        }

        /// <summary>Darken each RGB channel by a fixed amount, keeping the alpha when requested.</summary>
        private static string Darken(uint argb, bool includeAlpha)
        {
            var a = (argb >> 24) & 0xFF;
            // Each channel is clamped at 0. For example, #336699 darkens to #00224F (0x33 clamps,
            // 0x66 becomes 0x22, 0x99 becomes 0x4F).
            var r = Math.Max(0, (int)((argb >> 16) & 0xFF) - PillBorderDarkenAmount);
            var g = Math.Max(0, (int)((argb >> 8) & 0xFF) - PillBorderDarkenAmount);
            var b = Math.Max(0, (int)(argb & 0xFF) - PillBorderDarkenAmount);

            return includeAlpha
                ? $"#{a:X2}{r:X2}{g:X2}{b:X2}"
                : $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Icon name for one row/bubble action: add, delete or edit. Null for an added number.
        /// </summary>
        public static string? HistoryActionIconName(HistoryFieldAction action)
        {
            // An added number field returns null, so no add glyph is shown for the creation
            // number.
            if (action.ActionType == HistoryAction.Added)
                return IsNumberField(action) ? null : "history_add";
            if (action.ActionType == HistoryAction.Removed)
                return "history_delete";

            return "history_edit";
        }

        /// <summary>Disc color for one row/bubble action.</summary>
        public static string? HistoryActionColorName(HistoryFieldAction action)
            => action.ActionType == HistoryAction.Added
                ? IsNumberField(action) ? null : "gray-800"
                : action.ActionType == HistoryAction.Removed
                    ? "error-500"
                    : "gray-500";

        /// <summary>Color of the action verb in the bubble.</summary>
        public static string HistoryVerbColorName(HistoryAction actionType)
            => actionType switch
            {
                HistoryAction.Modified => "gray-600",
                HistoryAction.Removed => "error-500",
                _ => "gray-900"
            };

        /// <summary>
        /// Bubble entity symbol by what the action touches — media types first, then the semantic
        /// metadata (impact, config, pin), then the number and generic info.
        /// </summary>
        public static string HistoryEntityIconName(HistoryFieldAction action)
        {
            // Checks are ordered and the first match wins. "photo" comes before "document", and
            // "pin" comes after the config names. All matches are case-insensitive substrings.
            if (FieldContains(action, "photo"))
                return "history_photo";
            if (FieldContains(action, "document"))
                return "history_doc";
            if (FieldContains(action, "file"))
                return "history_attached_files";
            if (FieldContains(action, "comment"))
                return "history_comment";
            if (FieldContains(action, "description"))
                return "history_description";
            if (FieldContains(action, "CostImpact", "ScheduleImpact", "DisciplineIds", "PriorityId"))
                return "history_additional_info";
            if (FieldContains(action, "Prefix", "NameSingular", "NamePlural", "Status.Name", "Priority.Name", "Discipline Name"))
                return "history_config";
            if (FieldContains(action, "pin"))
                return "history_pin";
            // Adding the number field marks the item's creation.
            if (IsNumberField(action))
                return action.ActionType == HistoryAction.Added ? "history_created" : "history_general_info";

            return "history_general_info";
        }

        private static bool IsNumberField(HistoryFieldAction action)
            => FieldContains(action, "number");

        private static bool FieldContains(HistoryFieldAction action, params string[] fragments)
            => fragments.Any(fragment => action.Field?.Contains(fragment, StringComparison.OrdinalIgnoreCase) == true);
    }
}
