/*
 * Ways the issue list is sorted, carried by IssueExportFilters.
 */
namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueSortMethod
{
    CreationDate,
    Number,
    NumberDescending,
}
