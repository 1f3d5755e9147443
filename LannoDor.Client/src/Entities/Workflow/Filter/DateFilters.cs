/*
 * Date ranges. The Previous names equal the Last values.
 */
namespace LannoDor.Client.Entities.Workflow.Filter;

public enum DateFilters
{
    Select,
    Today,
    LastSevenDays,
    LastFourteenDays,
    Previous7Days = LastSevenDays,
    Previous14Days = LastFourteenDays,
}
