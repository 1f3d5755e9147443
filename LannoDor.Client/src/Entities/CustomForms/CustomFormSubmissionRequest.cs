namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A form submission as it is sent: its field values and its files.
/// </summary>
public record CustomFormSubmissionRequest(IReadOnlyList<KeyValuePair<string, string>> Fields, IReadOnlyList<CustomFormSubmissionRequestFile> Files);
