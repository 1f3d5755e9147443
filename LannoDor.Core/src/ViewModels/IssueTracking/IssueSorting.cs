/*
 * Holds the issue list sort method and direction, both defaulting to descending. Default is a
 * single static instance shared by all callers.
 */
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueSorting
{
    public IssueSortMethod SortMethod { get; set; } = IssueSortMethod.NumberDescending;
    public IssueSortDirection SortDirection { get; set; } = IssueSortDirection.Descending;

    public static IssueSorting Default = new IssueSorting();
}
