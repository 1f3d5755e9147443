/*
 * Columns an export groups or orders by; None, being zero, is the unset default.
 */
namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueExportColumns
{
    None,
    Assignees,
    Category,
    Comments,
    CreatedBy,
    CustomField,
    Description,
    Document,
    DueDate,
    History,
    List,
    Location,
    Number,
    Photos,
    Priority,
    Status,
    UserDefined,
}
