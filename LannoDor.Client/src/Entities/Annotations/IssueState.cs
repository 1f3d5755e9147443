/*
 * An issue is either open or closed; Open is the default.
 */
namespace LannoDor.Client.Entities.Annotations;

public enum IssueState
{
    Open,
    Closed,
}
