/*
 * Kinds of resource an issue history entry can concern.
 */
namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueHistoryResourceType
{
    Alert,
    Comment,
    CustomField,
    Flag,
    Photo,
}
