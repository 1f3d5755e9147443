/*
 * Closes the generic sync page over each project list and each daily report entity type, so every
 * table gets its own concrete page type. None of these classes adds members: each carries the same
 * Entities array and SyncPageMetadata.
 */
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Client.Entities.DailyReport.Sync;

/// <summary>
/// The first three pages carry the project-level lists that report lines refer to, not rows of any
/// one report.
/// </summary>
public class ProjectWorkforceSync : DailyReportEntitySync<ProjectWorkforce>
{
}

public class ProjectEquipmentSync : DailyReportEntitySync<ProjectEquipment>
{
}

public class ProjectActivitySync : DailyReportEntitySync<ProjectActivity>
{
}

public class DailyReportWeatherSync : DailyReportEntitySync<DailyReportWeather>
{
}

public class DailyReportWorkforceSync : DailyReportEntitySync<DailyReportWorkforce>
{
}

public class DailyReportEquipmentSync : DailyReportEntitySync<DailyReportEquipment>
{
}

public class DailyReportObservationSync : DailyReportEntitySync<DailyReportObservation>
{
}

public class DailyReportHealthSafetySync : DailyReportEntitySync<DailyReportHealthSafety>
{
}

public class DailyReportVisitorSync : DailyReportEntitySync<DailyReportVisitor>
{
}

public class DailyReportDeliverySync : DailyReportEntitySync<DailyReportDelivery>
{
}

public class DailyReportPhotoSync : DailyReportEntitySync<DailyReportPhoto>
{
}

public class DailyReportCommentSync : DailyReportEntitySync<DailyReportComment>
{
}

public class DailyReportDocumentSync : DailyReportEntitySync<DailyReportDocument>
{
}

/// <summary>
/// Pages the report rows themselves. Their section lists are ignored by SQLite and come through the
/// section page types above.
/// </summary>
public class DailyReportSync : DailyReportEntitySync<DailyReport>
{
}
