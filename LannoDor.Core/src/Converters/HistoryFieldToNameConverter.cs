/*
 * Translates field names from workflow history entries into localized labels. It tests the bound
 * name against a fixed list and returns the resx text for the matching key. Names are compared
 * ignoring case under the current culture, the first match wins, and an unknown name gives an
 * empty string.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
	public class HistoryFieldToNameConverter : MvxValueConverter<string>
	{
		/// <summary>
		/// This is resolved once at construction, so the resx text provider must already be
		/// registered.
		/// </summary>
		private readonly MvxResxTextProvider _mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

		protected override object Convert(string value, Type targetType, object parameter, CultureInfo culture)
		{
			// The three free-text fields (Description, MoreInformation, Resolution) each map to
			// their own workflow_description key.
			if (value.Equals("Description", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_description_description");
			}
			
			if (value.Equals("MoreInformation", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_description_more_information");
			}

			if (value.Equals("Resolution", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_description_resolution");
			}

			// ProjectUserClosedId and UserClosedName further down both map to
			// workflow_history_closed_by, so the id-based and name-based closing fields show the
			// same label.
			if (value.Equals("ProjectUserClosedId", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_closed_by");
			}

			// Because matching is exact apart from case, "Name" only catches the bare field.
			// Dotted names such as ProjectWorkflowPriority.Name are handled separately below.
			if (value.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_title");
			}

			if (value.Equals("Reference", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_reference_number");
			}

			if (value.Equals("Number", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_number");
			}

			// The impact fields reuse the labels from the workflow's additional-info section.
			if (value.Equals("CostImpact", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_add_info_cost_impact");
			}

			if (value.Equals("ScheduleImpact", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_add_info_schedule_impact");
			}

			// The three date fields map to separate keys; for example, "dateopened" gives the
			// workflow_opened_date text.
			if (value.Equals("DateRequired", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_due_date");
			}

			if (value.Equals("DateOpened", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_opened_date");
			}

			if (value.Equals("DateClosed", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_closed_date");
			}

			if (value.Equals("UserRaisedByName", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_raised_by");
			}

			if (value.Equals("UserClosedName", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_closed_by");
			}

			// Dotted paths are matched as whole strings, not split at the dot. Each one has its
			// own key, distinct from the key of its bare or id form.
			if (value.Equals("ProjectWorkflowPriority.Name", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_priority_name");
			}

			if (value.Equals("ProjectWorkflowStatus.Name", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_status_name");
			}

			if (value.Equals("ProjectWorkflowType.Prefix", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_prefix");
			}

			if (value.Equals("ProjectWorkflowType.NameSingular", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_name_singular");
			}

			if (value.Equals("ProjectWorkflowType.NamePlural", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_name_plural");
			}

			// Id-list fields get the label of what they list: assignee ids show the assignees
			// label, and discipline ids show the discipline label.
			if (value.Equals("ProjectUserAssigneeIds", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_assignees");
			}

			if (value.Equals("Comment", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_comment");
			}

			if (value.Equals("DisciplineIds", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_add_info_discipline");
			}

			if (value.Equals("Document", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_document");
			}

			// Some names contain a space and only match with it: "Document Notes" matches here,
			// while "DocumentNotes" falls through to an empty string.
			if (value.Equals("Document Notes", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_document_note");
			}

			if (value.Equals("Photo", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_photo");
			}

			if (value.Equals("Photo Notes", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_photo_note");
			}

			if (value.Equals("Photo Name", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_photo_name");
			}

			// The priority and status id fields get workflow_priority and workflow_general_status,
			// not the keys used for their .Name paths above.
			if (value.Equals("ProjectWorkflowPriorityId", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_priority");
			}

			if (value.Equals("ProjectWorkflowStatusId", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_general_status");
			}

			if (value.Equals("Discipline Name", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_discipline_name");
			}

			// Files and pins each map to their own history key.
			if (value.Equals("File", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_files");
			}

			if (value.Equals("Pin", StringComparison.CurrentCultureIgnoreCase))
			{
				return _mvxTextProvider.GetText("workflow_history_pin");
			}

			// Unlisted field names give an empty string rather than the raw name.
			return string.Empty;
		}
	}
}
