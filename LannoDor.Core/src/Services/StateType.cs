/*
 * Explicit values 1 to 11 name each issue-related state kind, so no member is 0 and
 * default(StateType) matches no named value.
 */
using LannoDor.Core.Extensions;

namespace LannoDor.Core.Services
{
    public enum StateType
    {
        Issue = 1,
        IssueCategory = 2,
        IssueType = 3,
        IssueComment = 4,
        IssuePhoto = 5,
        IssueStatusActionWithComment = 6,
        /// <summary>
        /// Any tasks between issues
        /// </summary>
        IssueTasks = 7,
        IssueLocation = 8,
        IssueCustomField = 9,
        IssueFiles = 10,
        IssueCustomFieldValueRelation = 11,
    }
}
