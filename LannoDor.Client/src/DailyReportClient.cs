/*
 * Talks to a project's daily-report service through three groups of calls. Sync reads fetch the
 * changes of one entity kind between row versions. Batch PUTs send changed entities of one kind
 * back and get an UpdateResult. Single-report calls read or create a report, fetch or set its
 * weather, and start exports. GetSyncMetadata takes only a start row version, while every per-kind
 * sync read takes start, current and end versions, and ClientHelper turns these into the query
 * string. The class keeps no state beyond the HttpClient, and every call hands its response task
 * to ToServerResult.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.DailyReport.Sync;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// Every path is relative to the HttpClient's base address and sits under
    /// project/{projectId}/daily-reports.
    /// </summary>
    public class DailyReportClient : IDailyReportClient
    {
        /// <summary>
        /// The only state in the class. Every route below is relative to this client's base
        /// address.
        /// </summary>
        private readonly HttpClient _httpClient;

        public DailyReportClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Builds the shared prefix from a project id. Every route in the class starts from this
        /// prefix, so changing it moves all of them at once.
        /// </summary>
        private static string Root(Guid projectId) => $"project/{projectId}/daily-reports";

        public Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[] startRowVersion)
        {
            // Only the start row version is passed and current and end go as null. The metadata
            // request is therefore bounded by its start alone, unlike the entity reads below.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, null, null);
            return _httpClient.GetAsync($"{Root(projectId)}/sync/metadata{queryString}").ToServerResult<SyncMetadata>();
        }

        /// <summary>
        /// Project-level kinds (workforces, equipment and activities) sync from paths without a
        /// "daily-" prefix. The per-report entries further down use "daily-" paths instead.
        /// </summary>
        public Task<ServerResult<ProjectWorkforceSync>> GetProjectWorkforces(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            // The three row versions are passed through unchanged. How a null one appears in the
            // query is decided by ClientHelper, not here.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/workforces/sync{queryString}").ToServerResult<ProjectWorkforceSync>();
        }

        public Task<ServerResult<ProjectEquipmentSync>> GetProjectEquipment(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/equipment/sync{queryString}").ToServerResult<ProjectEquipmentSync>();
        }

        public Task<ServerResult<ProjectActivitySync>> GetProjectActivities(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Activities exist only at project level. No "daily-activities" read or write appears
            // in this client.
            return _httpClient.GetAsync($"{Root(projectId)}/activities/sync{queryString}").ToServerResult<ProjectActivitySync>();
        }

        public Task<ServerResult<DailyReportWeatherSync>> GetWeathers(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Weather sync reads the plural "daily-weathers" path. The single-report weather calls
            // further down use /{dailyReportId}/weather instead.
            return _httpClient.GetAsync($"{Root(projectId)}/daily-weathers/sync{queryString}").ToServerResult<DailyReportWeatherSync>();
        }

        public Task<ServerResult<DailyReportWorkforceSync>> GetWorkforces(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            // From here the per-report entry reads differ from the project-level reads only in
            // their "daily-" path segment and their result type. Each one sends the same three row
            // versions.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-workforces/sync{queryString}").ToServerResult<DailyReportWorkforceSync>();
        }

        public Task<ServerResult<DailyReportEquipmentSync>> GetEquipment(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-equipment/sync{queryString}").ToServerResult<DailyReportEquipmentSync>();
        }

        public Task<ServerResult<DailyReportObservationSync>> GetObservations(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-observations/sync{queryString}").ToServerResult<DailyReportObservationSync>();
        }

        public Task<ServerResult<DailyReportHealthSafetySync>> GetHealthSafety(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Health and safety uses one hyphenated segment both here and in its batch write,
            // unlike the plural segments of the other kinds.
            return _httpClient.GetAsync($"{Root(projectId)}/daily-health-safety/sync{queryString}").ToServerResult<DailyReportHealthSafetySync>();
        }

        public Task<ServerResult<DailyReportVisitorSync>> GetVisitors(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-visitors/sync{queryString}").ToServerResult<DailyReportVisitorSync>();
        }

        public Task<ServerResult<DailyReportDeliverySync>> GetDeliveries(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-deliveries/sync{queryString}").ToServerResult<DailyReportDeliverySync>();
        }

        public Task<ServerResult<DailyReportPhotoSync>> GetPhotos(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // Photo sync returns DailyReportPhotoSync records. Nothing here uploads image data;
            // writes go through the UpdatePhotos batch.
            return _httpClient.GetAsync($"{Root(projectId)}/daily-photos/sync{queryString}").ToServerResult<DailyReportPhotoSync>();
        }

        public Task<ServerResult<DailyReportCommentSync>> GetComments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-comments/sync{queryString}").ToServerResult<DailyReportCommentSync>();
        }

        public Task<ServerResult<DailyReportDocumentSync>> GetDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/daily-documents/sync{queryString}").ToServerResult<DailyReportDocumentSync>();
        }

        public Task<ServerResult<DailyReportSync>> GetDailyReports(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // The reports themselves sync from reports/sync, not from the bare prefix. The bare
            // prefix is used by the single-report Get and Create below.
            return _httpClient.GetAsync($"{Root(projectId)}/reports/sync{queryString}").ToServerResult<DailyReportSync>();
        }

        public Task<ServerResult<UpdateResult>> UpdateProjectWorkforces(Guid projectId, ProjectWorkforce[] entities)
        {
            // Each batch write PUTs the whole array, wrapped in the request type for its kind, to
            // the kind's path without /sync. It answers with an UpdateResult rather than a bare
            // status.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/workforces", new WorkforcesBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateProjectEquipment(Guid projectId, ProjectEquipment[] entities)
        {
            // Uses the same "equipment" segment as its sync read. The daily counterpart below uses
            // "daily-equipment", so the two kinds must not be mixed up when routes change.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/equipment", new EquipmentBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateProjectActivities(Guid projectId, ProjectActivity[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/activities", new ActivitiesBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> Update(Guid projectId, DailyReport[] entities)
        {
            // Reports are written to "reports", the same segment their sync read uses. Create
            // posts to the bare prefix instead, and Update takes an array of reports, not a single
            // one.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/reports", new DailyReportsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateWorkforces(Guid projectId, DailyReportWorkforce[] entities)
        {
            // Each daily entry batch reuses the "daily-" path of its sync read. The wrapper names
            // are not uniform: DailyWorkforcesBatchRequest has the prefix but
            // ObservationsBatchRequest does not. The compiler pairs each array type with its own
            // wrapper.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-workforces", new DailyWorkforcesBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateEquipment(Guid projectId, DailyReportEquipment[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-equipment", new DailyEquipmentBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateObservations(Guid projectId, DailyReportObservation[] entities)
        {
            // The observation, health and safety, delivery and comment wrappers drop the "Daily"
            // prefix, but their routes keep "daily-".
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-observations", new ObservationsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateHealthSafety(Guid projectId, DailyReportHealthSafety[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-health-safety", new HealthSafetyBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateVisitors(Guid projectId, DailyReportVisitor[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-visitors", new DailyVisitorsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateDeliveries(Guid projectId, DailyReportDelivery[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-deliveries", new DeliveriesBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdatePhotos(Guid projectId, DailyReportPhoto[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-photos", new DailyPhotosBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateComments(Guid projectId, DailyReportComment[] entities)
        {
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-comments", new CommentsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateDocuments(Guid projectId, DailyReportDocument[] entities)
        {
            // This is the last batch write. Documents attached to reports go through the same PUT
            // pattern as every other kind.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/daily-documents", new DailyDocumentsBatchRequest(entities)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<DailyReport>> Get(Guid projectId, Guid dailyReportId)
        {
            // Reads one report by id. The id segment sits directly under the prefix, next to fixed
            // segments such as "reports" and "workforces".
            return _httpClient.GetAsync($"{Root(projectId)}/{dailyReportId}").ToServerResult<DailyReport>();
        }

        public Task<ServerResult<DailyReport>> Create(DailyReport dailyReport)
        {
            // The route is taken from the report's own ProjectId, so that value must be set before
            // the call. A null report throws before any request is made. The whole report is the
            // body, and the report in the response is what comes back.
            return _httpClient.PostAsJsonAsync(Root(dailyReport.ProjectId), dailyReport).ToServerResult<DailyReport>();
        }

        public Task<ServerResult<DailyReportWeather>> GetWeather(Guid projectId, Guid dailyReportId)
        {
            return _httpClient.GetAsync($"{Root(projectId)}/{dailyReportId}/weather").ToServerResult<DailyReportWeather>();
        }

        public Task<ServerResult<DailyReportWeather>> CreateWeather(Guid projectId, Guid dailyReportId)
        {
            // The body carries only a fixed true flag and no weather values. Any weather data
            // arrives in the returned DailyReportWeather.
            return _httpClient.PostAsJsonAsync($"{Root(projectId)}/{dailyReportId}/weather", new CreateWeatherRequest(true)).ToServerResult<DailyReportWeather>();
        }

        public Task<ServerResult<DailyReportWeather>> UpdateWeather(Guid projectId, Guid dailyReportId, Guid weatherId)
        {
            // The route names only the report, the same as CreateWeather. The weather record is
            // identified by weatherId inside a body with the fixed flags true and false.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/{dailyReportId}/weather", new UpdateWeatherRequest(weatherId, true, false)).ToServerResult<DailyReportWeather>();
        }

        public Task<ServerResult> GeneratePdfExport(Guid projectId, Guid dailyReportId, UserSettingsFeatureFlags sections)
        {
            // The section flags go as the enum's numeric value, and no request body is posted. For
            // example, if the chosen flags were 1 and 4, the query would read sections=5. The
            // result has no content, so this call does not return the export file.
            return _httpClient.PostAsync($"{Root(projectId)}/{dailyReportId}/export/pdf?sections={(long)sections}", null).ToServerResult();
        }

        public Task<ServerResult> GenerateXlsExport(Guid projectId, Guid dailyReportId, UserSettingsFeatureFlags sections)
        {
            // The same as the PDF export with "xls" in the path, and the section flags are encoded
            // the same way.
            return _httpClient.PostAsync($"{Root(projectId)}/{dailyReportId}/export/xls?sections={(long)sections}", null).ToServerResult();
        }
    }
}
