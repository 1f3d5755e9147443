/*
 * Maps each WorkflowGroup section to an icon resource string, with a generic circle icon for any
 * value not listed.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.Enums.Workflow;

namespace LannoDor.Core.Converters
{
	public class WorkflowGroupToIconConverter : MvxValueConverter<WorkflowGroup>
	{
		protected override object Convert(WorkflowGroup value, Type targetType, object parameter, CultureInfo culture)
		{
			// The five listed groups each get their own icon, returned as a resource string
			// prefixed with res.
			var icon = value switch
			{
				WorkflowGroup.General => "res:icon_general_info",
				WorkflowGroup.Description => "res:icon_description",
				WorkflowGroup.Comments => "res:icon_comments",
				WorkflowGroup.RelatedItems => "res:icon_related_items",
				WorkflowGroup.AdditionalInformation => "res:icon_additional_info",
				_ => "res:circle.fill"
			};

			return icon;
		}
	}
}
