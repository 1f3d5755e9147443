/*
 * Gives each synced workflow entity a non-generic page type. None of them adds members; each
 * carries Entities and Metadata from WorkflowEntitySync, and WorkflowHistorySync pages hold
 * WorkflowHistory rows.
 */
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.History;

namespace LannoDor.Client.Entities.Workflow.Sync;

public class WorkflowSync : WorkflowEntitySync<Workflow>
{
}

public class WorkflowStatusSync : WorkflowEntitySync<WorkflowStatus>
{
}

public class WorkflowPrioritySync : WorkflowEntitySync<WorkflowPriority>
{
}

public class WorkflowTypeSync : WorkflowEntitySync<WorkflowType>
{
}

public class WorkflowCommentSync : WorkflowEntitySync<WorkflowComment>
{
}

public class WorkflowPhotoSync : WorkflowEntitySync<WorkflowPhoto>
{
}

public class WorkflowDocumentSync : WorkflowEntitySync<WorkflowDocument>
{
}

public class WorkflowFileSync : WorkflowEntitySync<WorkflowFile>
{
}

public class WorkflowPinSync : WorkflowEntitySync<WorkflowPin>
{
}

public class WorkflowHistorySync : WorkflowEntitySync<WorkflowHistory>
{
}
