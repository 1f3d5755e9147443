/*
 * Declares the daily report operations, mostly scoped by project Guid. Besides the report calls
 * (create, update, delete, submit, commit, approve, reject), it manages child entries: comments,
 * weather, workforce, equipment, observations, health and safety, deliveries, photos, visitors and
 * linked documents. It also keeps per-project lists of workforce, equipment and activities.
 * Several write methods accept an optional timestamp and IDatabaseConnection, so callers can set
 * the recorded time and pass in a connection they already hold. SyncDown works per project, while
 * SyncUp takes no arguments.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Shared;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;

namespace LannoDor.Core.Interfaces
{
    public interface IDailyReportService
    {
        Task<DailyReport[]> GetDailyReports(Guid projectId);
        /// <summary>
        /// copyFrom is a nullable report id; null means no source report is given.
        /// </summary>
        Task<DailyReport> Create(Guid projectId, DateTimeOffset date, ProjectUser reporter, ProjectUser reviewer, Guid? copyFrom);
        /// <summary>
        /// createdOn and database default to null and silent to false. Callers holding an
        /// IDatabaseConnection can pass it so the comment uses that connection.
        /// </summary>
        Task<DailyReportComment> CreateComment(Guid projectId, Guid dailyReportId, string text, ProjectCommentBadge badge,
            DateTimeOffset? createdOn = null, IDatabaseConnection database = null, bool silent = false);
        Task Update(DailyReport dailyReport, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task Delete(DailyReport dailyReport);
        Task Submit(DailyReport dailyReport);
        Task Commit(DailyReport dailyReport);
        /// <summary>
        /// Approve and Reject each take the comment text and return a DailyReportComment, so each
        /// decision produces a comment entry.
        /// </summary>
        Task<DailyReportComment> Approve(DailyReport dailyReport, string comment);
        Task<DailyReportComment> Reject(DailyReport dailyReport, string comment);

        Task<DailyReportWeather> GetWeather(DailyReport dailyReport);
        /// <summary>
        /// Unlike GetWeather, this takes bare Guids: the project, the report and one more id,
        /// rather than a DailyReport object.
        /// </summary>
        Task<DailyReportWeather> UpdateWeather(Guid projetId, Guid dailyReportId, Guid id);

        /// <summary>
        /// One call takes several projectWorkforceIds that share the same activity, number, hours
        /// and notes, and returns an array of workforce entries.
        /// </summary>
        Task<DailyReportWorkforce[]> CreateWorkforces(Guid projectId, Guid dailyReportId, Guid[] projectWorkforceIds,
            Guid? projectActivityId, double number, double hours, string notes, DateTimeOffset? createdOn = null,
            IDatabaseConnection database = null);
        Task UpdateWorkforce(DailyReportWorkforce workforce);
        /// <summary>
        /// Only this bulk overload takes modifiedOn and database; the single-item UpdateWorkforce
        /// has neither.
        /// </summary>
        Task UpdateWorkforces(DailyReportWorkforce[] workforces, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task DeleteWorkforce(DailyReportWorkforce workforce);

        /// <summary>
        /// Follows the same shape as CreateWorkforces: several ids share one activity, number,
        /// hours and notes.
        /// </summary>
        Task<DailyReportEquipment[]> CreateEquipment(Guid projectId, Guid dailyReportId, Guid[] projectEquipmentIds,
            Guid? projectActivityId, double number, double hours, string notes, DateTimeOffset? createdOn = null,
            IDatabaseConnection database = null);
        Task UpdateEquipment(DailyReportEquipment equipment);
        Task UpdateEquipments(DailyReportEquipment[] equipment, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task DeleteEquipment(DailyReportEquipment equipment);

        /// <summary>
        /// Observations and health and safety entries are created from a title and notes only.
        /// </summary>
        Task<DailyReportObservation> CreateObservation(Guid projectId, Guid dailyReportId, string title, string notes);
        Task UpdateObservation(DailyReportObservation observation, DateTimeOffset? modifiedOn = null);
        Task DeleteObservation(DailyReportObservation observation);
        Task<DailyReportHealthSafety> CreateHealthSafety(Guid projectId, Guid dailyReportId, string title, string notes);
        Task UpdateHealthSafety(DailyReportHealthSafety healthSafety, DateTimeOffset? modifiedOn = null);
        /// <summary>
        /// The delivery time is nullable, so a delivery can be recorded without one.
        /// </summary>
        Task<DailyReportDelivery> CreateDelivery(Guid projectId, Guid dailyReportId, string from, DateTimeOffset? time,
            string trackingNumber, string content, string notes);
        Task DeleteDelivery(DailyReportDelivery delivery);
        Task UpdateDelivery(DailyReportDelivery delivery, DateTimeOffset? modifiedOn = null);
        Task DeleteHealthSafety(DailyReportHealthSafety healthSafety);
        /// <summary>
        /// The array form takes only ids and images, while the single CreatePhoto also accepts
        /// modifiedOn and a database connection.
        /// </summary>
        Task<DailyReportPhoto[]> CreatePhotos(Guid projectId, Guid dailyReportId, ImageResult[] photo);
        Task<DailyReportPhoto> CreatePhoto(Guid projectId, Guid dailyReportId, ImageResult photo, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task UpdatePhoto(DailyReportPhoto photo, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task DeletePhoto(DailyReportPhoto photo);

        /// <summary>
        /// Returns one DailyReportSection value for the whole project.
        /// </summary>
        Task<DailyReportSection> GetAvailableSections(Guid projectId);

        Task SyncDown(Guid projectId);
        Task SyncUp();
        Task DeleteNonDirtyItems();

        /// <summary>
        /// Takes a set of project ids, so one call covers several projects.
        /// </summary>
        Task CleanDeletedProjects(System.Collections.Generic.IEnumerable<Guid> projectIds);

        /// <summary>
        /// Both exports report their outcome as a bool rather than returning file data.
        /// </summary>
        Task<bool> GeneratePdfExport(Guid projectId, Guid dailyReportId);
        Task<bool> GenerateXlsExport(Guid projectId, Guid dailyReportId);

        /// <summary>
        /// Additions emit the whole DailyReport, while removals emit only the report's Guid.
        /// </summary>
        IObservable<DailyReport> ObserveDailyReportAdded();
        IObservable<Guid> ObserveDailyReportRemoved();

        /// <summary>
        /// Each per-project list (workforce, equipment, activities) has matching get,
        /// create-by-name and update methods.
        /// </summary>
        Task<ProjectWorkforce[]> GetProjectWorkforces(Guid projectId);
        Task<ProjectWorkforce> CreateProjectWorkforce(Guid projectId, string name);
        /// <summary>
        /// lastUsedDate is optional and defaults to null.
        /// </summary>
        Task UpdateProjectWorkforce(ProjectWorkforce projectWorkforce, DateTimeOffset? lastUsedDate = null);

        Task<ProjectEquipment[]> GetProjectEquipment(Guid projectId);
        Task<ProjectEquipment> CreateProjectEquipment(Guid projectId, string name);
        Task UpdateProjectEquipment(ProjectEquipment projectEquipment, DateTimeOffset? lastUsedDate = null);

        Task<ProjectActivity[]> GetProjectActivities(Guid projectId);
        Task<ProjectActivity> CreateProjectActivity(Guid projectId, string name);
        Task UpdateProjectActivity(ProjectActivity projectActivity, DateTimeOffset? lastUsedDate = null);

        /// <summary>
        /// Creates visitor entries from an array of names sharing one arrival, departure and notes.
        /// </summary>
        Task<DailyReportVisitor[]> CreateVisitors(Guid projectId, Guid dailyReportId, string[] visitorNames,
            DateTimeOffset? arrival, DateTimeOffset? departure, string notes, DateTimeOffset? createdOn = null,
            IDatabaseConnection database = null);
        Task UpdateVisitor(DailyReportVisitor visitor);
        Task UpdateVisitors(DailyReportVisitor[] visitors, DateTimeOffset? modifiedOn = null, IDatabaseConnection database = null);
        Task DeleteVisitor(DailyReportVisitor visitor);

        /// <summary>
        /// Links existing Client.Entities.Document items to a report and returns the created
        /// DailyReportDocument entries.
        /// </summary>
        Task<DailyReportDocument[]> LinkDocuments(Guid dailyReportId, Client.Entities.Document[] selectedDocuments, IDatabaseConnection database = null);
        Task UpdateDocument(DailyReportDocument linkedDocument);

        Task DeleteLinkedDocument(DailyReportDocument linkedDocument);
    }
}
