/*
 * Maps an issue status to its theme color through the ToColor extension. The status can be the
 * enum itself or any value whose text names a member, matched case-insensitively. Null or
 * unrecognized values get the theme's no-state color.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.Extensions;
using static LannoDor.Core.Style.Theme;

namespace LannoDor.Core.Converters;

public class IssueStatusToColorConverter : MvxValueConverter
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value == null)
		{
			return Colors.IssueStateNone;
		}

		if (Enum.TryParse<Client.Entities.IssueTracking.IssueStatus>(value.ToString(), true, out var status))
			return status.ToColor();
		else
			return Colors.IssueStateNone;
	}
}
