/*
 * Positional records that each wrap one array of a single daily-report entity type, so a batch of
 * those entities travels as one request.
 */
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Client.Entities.Requests;

/// <summary>
/// Qualified because a bare DailyReport here resolves to the DailyReport namespace, not the type.
/// </summary>
public record DailyReportsBatchRequest(DailyReport.DailyReport[] DailyReports);

public record DailyWorkforcesBatchRequest(DailyReportWorkforce[] DailyWorkforces);

public record DailyEquipmentBatchRequest(DailyReportEquipment[] DailyEquipment);

public record ObservationsBatchRequest(DailyReportObservation[] Observations);

public record HealthSafetyBatchRequest(DailyReportHealthSafety[] HealthSafety);

public record DeliveriesBatchRequest(DailyReportDelivery[] Deliveries);

public record DailyPhotosBatchRequest(DailyReportPhoto[] DailyPhotos);
