using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoDor.Core.Services.CustomForms;

/// <summary>
/// What an SDK status=open result holds: the data object, the form id and the local files the
/// draft references.
/// </summary>
public sealed class CustomFormDraftContent
{
    public CustomFormDraftContent(string json, long formId, IReadOnlyList<string> filePaths)
    {
        Json = json;
        FormId = formId;
        FilePaths = filePaths;
    }

    /// <summary>The data object, ready to sync as the form's "open" state.</summary>
    public string Json { get; }
    public long FormId { get; }

    /// <summary>Local paths the draft references.</summary>
    public IReadOnlyList<string> FilePaths { get; }
}

/// <summary>
/// Reads SDK draft payloads, either the data/error envelope or a bare data object, and tracks which
/// local files they use.
/// </summary>
public static class CustomFormDraftReader
{
    private const string OpenStatus = "open";

    /// <summary>
    /// The draft content of an SDK <c>status=open</c> result, or null when the payload is not one
    /// (which includes the error envelope).
    /// </summary>
    public static CustomFormDraftContent Read(string payload)
    {
        var data = ParseData(payload);
        // Status is compared ignoring case here, unlike the exact match in the Android classifier;
        // a missing or non-numeric form id rejects the draft.
        if (data == null
            || !string.Equals(data.Value<string>("status"), OpenStatus, StringComparison.OrdinalIgnoreCase)
            || !(data["form"] is JObject form) || !CustomFormSubmissionBuilder.TryReadLong(form["id"], out long formId))
            return null;
        // Stored compact, with no indentation, so the same data always gives the same string.
        return new CustomFormDraftContent(data.ToString(Formatting.None), formId, ExtractFilePaths(data));
    }

    /// <summary>
    /// The local file paths a draft references; empty when the draft does not parse.
    /// </summary>
    public static IReadOnlyList<string> ExtractFilePaths(string draftJson)
    {
        var data = ParseData(draftJson);
        if (data == null)
            return Array.Empty<string>();
        return ExtractFilePaths(data);
    }

    /// <summary>
    /// Replaces the app container root in a stored path with the given home directory.
    /// </summary>
    public static string RebaseAppContainer(string text, string homeDirectory)
    {
        // Null or empty text is returned unchanged; an empty home removes the container root
        // entirely, which FilesNoLongerUsed relies on.
        if (string.IsNullOrEmpty(text) || homeDirectory == null)
            return text;
        // The trailing slash is trimmed because the match stops before the slash after the
        // container id, e.g. home "/h/" and ".../Application/<id>/a.jpg" give "/h/a.jpg".
        string home = homeDirectory.TrimEnd('/');
        return AppContainerRoot.Replace(text, _ => home);
    }

    /// <summary>
    /// Paths in the previous draft that the current draft no longer references. Paths are compared
    /// with the app container root stripped, so the same file under another container still counts
    /// as used.
    /// </summary>
    public static IReadOnlyList<string> FilesNoLongerUsed(string previousDraftJson, IReadOnlyList<string> currentFilePaths)
    {
        // Ordinal comparison: paths that differ only in case count as different files.
        var stillUsed = new HashSet<string>(
            currentFilePaths.Select(path => RebaseAppContainer(path, "")),
            StringComparer.Ordinal);
        return ExtractFilePaths(previousDraftJson)
            .Where(path => !stillUsed.Contains(RebaseAppContainer(path, "")))
            .ToArray();
    }

    private static JObject ParseData(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        JObject root;
        try
        {
            root = CustomFormSubmissionBuilder.Parse(json) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
        // {"data":...,"error":null} is the SDK envelope; a bare data object stands for itself.
        if (root == null || (!root.ContainsKey("data") && !root.ContainsKey("error")))
            return root;
        var error = root["error"];
        // An envelope carrying a non-null error yields null, so an error result never reads as a
        // draft.
        return error is { Type: not JTokenType.Null } ? null : root["data"] as JObject;
    }

    private static IReadOnlyList<string> ExtractFilePaths(JObject data)
        => IosCustomFormSubmissionClassifier.ExtractFilePaths(data);

    /// <remarks>
    /// Path segments before /Containers/Data/Application stop at whitespace, a quote or a
    /// backslash (JSON escaped); the match ends before the slash that follows the container id.
    /// </remarks>
    private static readonly Regex AppContainerRoot = new(
        @"(?:/[^/\s""\\]+)*/Containers/Data/Application/[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?=/)",
        RegexOptions.CultureInvariant);
}
