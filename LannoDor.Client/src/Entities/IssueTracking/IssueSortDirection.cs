/*
 * Sort order for the issue list; Descending is another name for DESC.
 */
namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueSortDirection
{
    ASC,
    DESC,
    Descending = DESC,
}
