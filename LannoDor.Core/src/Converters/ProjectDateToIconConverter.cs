/*
 * Maps the project start or end date kind to its flag image resource name. Every other kind maps
 * to an empty string.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.Converters;

public class ProjectDateToIconConverter : MvxValueConverter<ProjectDate>
{
	protected override object Convert(ProjectDate value, Type targetType, object parameter, CultureInfo culture)
	{
		switch (value)
		{
			case ProjectDate.Start:
				return "res:iconProjectStartFlag";
			case ProjectDate.End:
				return "res:iconProjectEndFlag";
			default:
				return "";
		}
	}
}
