namespace LannoDor.Client.Entities.Workflow;

public enum WorkflowSection
{
    AdditionalInfo,
    AdditionalInformation,
    Comments,
    Description,
    Details,
    Document,
    Documents,
    Files,
    General,
    History,
    Logistics,
    People,
    Photos,
    RelatedDocuments,
    RelatedIssue,
}
