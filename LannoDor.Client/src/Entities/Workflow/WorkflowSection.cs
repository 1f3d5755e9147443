namespace LannoDor.Client.Entities.Workflow;

/// <summary>
/// Sections of the workflow detail screen. Flags, so several can be shown or refreshed at once.
/// </summary>
[Flags]
public enum WorkflowSection
{
    None = 0,
    General = 1 << 0,
    Description = 1 << 1,
    Comments = 1 << 2,
    Documents = 1 << 3,
    Photos = 1 << 4,
    Files = 1 << 5,
    AdditionalInformation = 1 << 6,
    History = 1 << 7,
    People = 1 << 8,
    Logistics = 1 << 9,
    RelatedDocuments = 1 << 10,
    RelatedIssue = 1 << 11,

    // Some callers name these sections otherwise; these are the same flags.
    AdditionalInfo = AdditionalInformation,
    Document = Documents,
    Details = General,
}
