/*
 * Issue actions as bit flags, one bit per action, so several can be held in one value and tested
 * with bitwise AND or HasFlag.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    [Flags]
    public enum IssueStatusAction
    {
        None = 0,
        Delete = 1,
        Validate = 1 << 1,
        Reject = 1 << 2,
        Accept = 1 << 3,
        Complete = 1 << 4,
        Retract = 1 << 5,
        SendBack = 1 << 6,
        Close = 1 << 7,
        Reopen = 1 << 8,
        Assign = 1 << 9,
        ForceComplete = 1 << 10,
        ForceClose = 1 << 11,
        /// <summary>
        /// Combines Assign (512) and Close (128) into 640, so a HasFlag check for either single
        /// action is also true for this value.
        /// </summary>
        AssignAndClose = Assign | Close,
        AcceptAndClose = Accept | Close
    }
}
