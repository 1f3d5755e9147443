/*
 * Maps each daily report section to the group it is shown under. Several related sections fold
 * into one group, and sections without a group return null.
 */
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.Extensions
{
    public static class DailyReportSectionExtensions
    {
        public static DailyReportGroup? ToDailyReportGroup(this DailyReportSection section)
        {
            // For example, Hindrances and ResourceProductivity both land in Events, while any
            // section not listed here, including values added to the enum later, falls to the null
            // arm.
            return section switch
            {
                DailyReportSection.Weather => DailyReportGroup.Weather,
                DailyReportSection.Resources or DailyReportSection.Workshops => DailyReportGroup.Resources,
                DailyReportSection.RelatedAnnotations or DailyReportSection.RelatedSpecificationBlocks => DailyReportGroup.RelatedItems,
                DailyReportSection.Observations => DailyReportGroup.Observations,
                DailyReportSection.Events or DailyReportSection.Hindrances or DailyReportSection.ResourceProductivity => DailyReportGroup.Events,
                DailyReportSection.Comment => DailyReportGroup.Comments,
                _ => null
            };
        }
    }
}
