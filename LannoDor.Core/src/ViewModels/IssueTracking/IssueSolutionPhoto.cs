/*
 * Describes one solution photo by its id, optional description and timestamp.
 */
using System;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueSolutionPhoto
{
    public Guid Id { get; set; }
    public string Description { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
}
