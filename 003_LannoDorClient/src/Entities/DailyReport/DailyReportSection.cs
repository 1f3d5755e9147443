namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// Flags, so several sections can be refreshed or reported missing at once.
/// </summary>
[Flags]
public enum DailyReportSection
{
    None = 0,
    Comment = 1 << 0,
    Comments = 1 << 1,
    Datasheets = 1 << 2,
    Deliveries = 1 << 3,
    Delivery = 1 << 4,
    Documents = 1 << 5,
    Equipment = 1 << 6,
    Events = 1 << 7,
    Events_Delivery = 1 << 8,
    Events_HealthSafety = 1 << 9,
    Events_Visitors = 1 << 10,
    HealthSafety = 1 << 11,
    HealthSafetyEvent = 1 << 12,
    Hindrances = 1 << 13,
    Machineries = 1 << 14,
    Observations = 1 << 15,
    Photos = 1 << 16,
    RelatedAnnotations = 1 << 17,
    RelatedSpecificationBlocks = 1 << 18,
    ResourceProductivity = 1 << 19,
    Resources = 1 << 20,
    Shipment = 1 << 21,
    Visitors = 1 << 22,
    Weather = 1 << 23,
    WorkForce = 1 << 24,
    Workforce = 1 << 25,
    Workshops = 1 << 26,
    All = Comment | Comments | Datasheets | Deliveries | Delivery | Documents | Equipment | Events | Events_Delivery | Events_HealthSafety | Events_Visitors | HealthSafety | HealthSafetyEvent | Hindrances | Machineries | Observations | Photos | RelatedAnnotations | RelatedSpecificationBlocks | ResourceProductivity | Resources | Shipment | Visitors | Weather | WorkForce | Workforce | Workshops,
}
