using System.Linq;
using Newtonsoft.Json;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.IssueTracking;

/// <summary>
/// Comment and photos recorded for an issue solution. Both properties start non-null, but
/// deserialized input can set them to null, which the checks below allow for.
/// </summary>
public class IssueSolutionInfo
{
    /// <summary>
    /// Wether there's a comment or at least one photo
    /// </summary>
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool HasCommentOrPhotos =>
        HasComment || Photos.Safe().Any();

    /// <summary>
    /// Wether there's a comment entered
    /// </summary>
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool HasComment => Comment?.HasComment ?? false;

    public IssueSolutionComment Comment { get; set; } = new();

    public IssueSolutionPhoto[] Photos { get; set; } = [];
}
