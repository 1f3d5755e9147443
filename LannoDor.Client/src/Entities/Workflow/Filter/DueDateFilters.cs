/*
 * Due-date ranges. The later names are aliases with equal values, for example Next7Days is
 * NextSevenDays, and Past equals OverDue, which is zero.
 */
namespace LannoDor.Client.Entities.Workflow.Filter;

public enum DueDateFilters
{
    OverDue,
    Today,
    Tomorrow,
    NextThreeDays,
    NextSevenDays,
    NextFourteenDays,
    LastSevenDays,
    LastFourteenDays,
    Next3Days = NextThreeDays,
    Next7Days = NextSevenDays,
    Next14Days = NextFourteenDays,
    Previous7Days = LastSevenDays,
    Previous14Days = LastFourteenDays,
    Past = OverDue,
}
