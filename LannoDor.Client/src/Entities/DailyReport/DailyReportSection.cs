namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// Flags, so several sections can be refreshed or reported missing at once.
/// </summary>
[Flags]
public enum DailyReportSection
{
    None = 0,
    Weather = 1 << 0,
    Workforce = 1 << 1,
    Equipment = 1 << 2,
    Observations = 1 << 3,
    Photos = 1 << 4,
    Documents = 1 << 5,
    HealthSafety = 1 << 6,
    Visitors = 1 << 7,
    Delivery = 1 << 8,
    Comments = 1 << 9,
    Resources = 1 << 10,
    Workshops = 1 << 11,
    RelatedAnnotations = 1 << 12,
    RelatedSpecificationBlocks = 1 << 13,
    Events = 1 << 14,
    Hindrances = 1 << 15,
    ResourceProductivity = 1 << 16,
    Datasheets = 1 << 17,
    Machineries = 1 << 18,

    // The callers name some sections in more than one way; these are the same flags.
    WorkForce = Workforce,
    Comment = Comments,
    Deliveries = Delivery,
    Shipment = Delivery,
    Events_Delivery = Delivery,
    HealthSafetyEvent = HealthSafety,
    Events_HealthSafety = HealthSafety,
    Events_Visitors = Visitors,

    All = Weather | Workforce | Equipment | Observations | Photos | Documents | HealthSafety | Visitors | Delivery | Comments | Resources | Workshops | RelatedAnnotations | RelatedSpecificationBlocks | Events | Hindrances | ResourceProductivity | Datasheets | Machineries,
}
