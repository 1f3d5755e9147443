/*
 * Flags an issue can carry, with None as the zero default.
 */
namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueFlag
{
    None,
    ForReAssignment,
    ForReview,
}
