/*
 * Positional records that each wrap one array of a workflow entity type, sending a batch as one
 * request.
 */
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Client.Entities.Requests;

public record WorkflowPhotosBatchRequest(WorkflowPhoto[] WorkflowPhotos);

public record WorkflowDocumentsBatchRequest(WorkflowDocument[] WorkflowDocuments);

public record WorkflowFilesBatchRequest(WorkflowFile[] WorkflowFiles);

public record WorkflowPinsBatchRequest(WorkflowPin[] WorkflowPins);
