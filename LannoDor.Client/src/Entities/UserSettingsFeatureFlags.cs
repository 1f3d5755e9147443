/*
 * One bit per export section, combined with |. For example, Weather plus Photos is 1 | 256 = 257,
 * and None (0) selects none.
 */
namespace LannoDor.Client.Entities
{
    [System.Flags]
    public enum UserSettingsFeatureFlags
    {
        None = 0,
        ExportReportSectionWeather = 1 << 0,
        ExportReportSectionWorkforce = 1 << 1,
        ExportReportSectionEquipment = 1 << 2,
        ExportReportSectionObservations = 1 << 3,
        ExportReportSectionIssuesObservations = 1 << 4,
        ExportReportSectionHealthSafety = 1 << 5,
        ExportReportSectionDeliveries = 1 << 6,
        ExportReportSectionVisitors = 1 << 7,
        ExportReportSectionPhotos = 1 << 8,
    }
}
