/*
 * Maps a daily report section to a "res:"-prefixed icon resource name for binding, with one case
 * for each of the six listed sections.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Core.Converters
{
    public class DailyReportSectionToIconConverter : MvxValueConverter<DailyReportSection>
    {
        protected override object Convert(DailyReportSection value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case DailyReportSection.WorkForce:
                    return "res:icon_workforce";
                case DailyReportSection.Equipment:
                    return "res:icon_equipment";
                case DailyReportSection.Observations:
                    return "res:icon_observations";
                case DailyReportSection.HealthSafety:
                    return "res:icon_healthsafety";
                case DailyReportSection.Visitors:
                    return "res:icon_visitors";
                case DailyReportSection.Delivery:
                    return "res:icon_delivery";
            }

            // Any section without a case here, including undefined enum values, gets the generic
            // filled circle icon, so the binding always receives a string.
            return "res:circle.fill";
        }
    }
}
