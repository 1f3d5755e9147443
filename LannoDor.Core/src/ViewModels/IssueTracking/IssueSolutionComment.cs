/*
 * Holds one solution comment with an id, its text and an optional timestamp. HasComment is
 * computed and left out by both Newtonsoft and System.Text.Json.
 */
using System;
using Newtonsoft.Json;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueSolutionComment
{
    public Guid Id { get; set; }
    public string Comment { get; set; }
    public DateTimeOffset? Timestamp { get; set; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasComment => !string.IsNullOrEmpty(Comment);
}
