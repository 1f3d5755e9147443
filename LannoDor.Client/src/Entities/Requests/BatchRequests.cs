/*
 * Request records that each wrap one array of daily-report entities, so comments, workforces,
 * equipment, activities, visitors or documents are sent as a single batch.
 */
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Client.Entities.Requests;

public record CommentsBatchRequest(DailyReportComment[] Comments);

public record WorkforcesBatchRequest(ProjectWorkforce[] Workforces);

public record EquipmentBatchRequest(ProjectEquipment[] Equipment);

public record ActivitiesBatchRequest(ProjectActivity[] Activities);

public record DailyVisitorsBatchRequest(DailyReportVisitor[] DailyVisitors);

public record DailyDocumentsBatchRequest(DailyReportDocument[] DailyDocuments);
