/*
 * Declares the calls that sync one project's daily reports with the server. Each table has a Get
 * that takes row versions and returns that table's sync type. Every such table except weathers
 * also has an Update that takes an array of the table's entities. Weather changes go only through
 * the single-report weather calls at the end. Every call takes the project id except Create, which
 * takes only the report, and every answer comes wrapped in a ServerResult.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.DailyReport.Sync;
using LannoDor.Client.Entities.Sync;

namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// Daily report sync of a project: row-version Get calls per table, Update calls that push the
    /// dirty rows of a table and answer with the ids taken, and the report's weather and exports.
    /// </summary>
    public interface IDailyReportClient
    {
        /// <summary>
        /// Takes only a start row version, unlike the per-table Get calls below, which take start,
        /// current and end row versions.
        /// </summary>
        Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[] startRowVersion);

        /// <summary>
        /// Each per-table Get passes its three row versions as raw byte arrays; the interface gives
        /// them no format or length of its own.
        /// </summary>
        Task<ServerResult<ProjectWorkforceSync>> GetProjectWorkforces(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<ProjectEquipmentSync>> GetProjectEquipment(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<ProjectActivitySync>> GetProjectActivities(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// Weathers have a row-version Get but no matching array Update; weather rows change
        /// through CreateWeather and UpdateWeather instead.
        /// </summary>
        Task<ServerResult<DailyReportWeatherSync>> GetWeathers(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportWorkforceSync>> GetWorkforces(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportEquipmentSync>> GetEquipment(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportObservationSync>> GetObservations(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportHealthSafetySync>> GetHealthSafety(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportVisitorSync>> GetVisitors(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportDeliverySync>> GetDeliveries(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportPhotoSync>> GetPhotos(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportCommentSync>> GetComments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        Task<ServerResult<DailyReportDocumentSync>> GetDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// The report rows themselves are read the same way as the child tables, with the same
        /// three row versions.
        /// </summary>
        Task<ServerResult<DailyReportSync>> GetDailyReports(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion);

        /// <summary>
        /// Each Update takes the project id and one table's entity array and answers with an
        /// UpdateResult; the array's element type alone decides which table is written.
        /// </summary>
        Task<ServerResult<UpdateResult>> UpdateProjectWorkforces(Guid projectId, ProjectWorkforce[] entities);

        Task<ServerResult<UpdateResult>> UpdateProjectEquipment(Guid projectId, ProjectEquipment[] entities);

        Task<ServerResult<UpdateResult>> UpdateProjectActivities(Guid projectId, ProjectActivity[] entities);

        /// <summary>
        /// Update without a suffix writes DailyReport rows themselves, while the suffixed Updates
        /// around it write the other tables.
        /// </summary>
        Task<ServerResult<UpdateResult>> Update(Guid projectId, DailyReport[] entities);

        Task<ServerResult<UpdateResult>> UpdateWorkforces(Guid projectId, DailyReportWorkforce[] entities);

        Task<ServerResult<UpdateResult>> UpdateEquipment(Guid projectId, DailyReportEquipment[] entities);

        Task<ServerResult<UpdateResult>> UpdateObservations(Guid projectId, DailyReportObservation[] entities);

        Task<ServerResult<UpdateResult>> UpdateHealthSafety(Guid projectId, DailyReportHealthSafety[] entities);

        Task<ServerResult<UpdateResult>> UpdateVisitors(Guid projectId, DailyReportVisitor[] entities);

        Task<ServerResult<UpdateResult>> UpdateDeliveries(Guid projectId, DailyReportDelivery[] entities);

        Task<ServerResult<UpdateResult>> UpdatePhotos(Guid projectId, DailyReportPhoto[] entities);

        Task<ServerResult<UpdateResult>> UpdateComments(Guid projectId, DailyReportComment[] entities);

        Task<ServerResult<UpdateResult>> UpdateDocuments(Guid projectId, DailyReportDocument[] entities);

        /// <summary>
        /// Fetches a single report by its id, outside the row-version sync.
        /// </summary>
        Task<ServerResult<DailyReport>> Get(Guid projectId, Guid dailyReportId);

        /// <summary>
        /// Unlike every other call here, Create takes no separate project id and answers with the
        /// report as a DailyReport.
        /// </summary>
        Task<ServerResult<DailyReport>> Create(DailyReport dailyReport);

        /// <summary>
        /// GetWeather and CreateWeather name only the project and report; UpdateWeather below also
        /// needs the weather row's own id.
        /// </summary>
        Task<ServerResult<DailyReportWeather>> GetWeather(Guid projectId, Guid dailyReportId);

        Task<ServerResult<DailyReportWeather>> CreateWeather(Guid projectId, Guid dailyReportId);

        /// <summary>
        /// Asks the server to fetch the weather again for the report's day and place.
        /// </summary>
        Task<ServerResult<DailyReportWeather>> UpdateWeather(Guid projectId, Guid dailyReportId, Guid weatherId);

        /// <summary>
        /// The exports are made on the server and sent to the user; sections says which report
        /// sections they hold.
        /// </summary>
        Task<ServerResult> GeneratePdfExport(Guid projectId, Guid dailyReportId, UserSettingsFeatureFlags sections);

        /// <summary>
        /// Like the PDF export, answers with a plain ServerResult that carries no file, and the
        /// same sections flags choose the content.
        /// </summary>
        Task<ServerResult> GenerateXlsExport(Guid projectId, Guid dailyReportId, UserSettingsFeatureFlags sections);
    }
}
