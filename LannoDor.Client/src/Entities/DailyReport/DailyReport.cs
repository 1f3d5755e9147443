/*
 * A project's daily report kept as one SQLite row. Most sections share one shape: an ignored list,
 * a stored Comments string and a stored IsNone flag. So a section's text and its flag survive a
 * save, while its rows live elsewhere. Weather and Comments break this shape.
 */
using SQLite;

namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// One day's report of a project. The section lists and the people are filled locally from their
/// own tables and are not stored in this row.
/// </summary>
public class DailyReport : Shared.Entity
{
    /// <summary>
    /// The comments section has no IsNone flag and no comments text of its own.
    /// </summary>
    [Ignore]
    public DailyReportComment[] Comments { get; set; }

    public DateTimeOffset? DateCompleted { get; set; }

    public DateTimeOffset DateReport { get; set; }

    public DateTimeOffset? DateReviewed { get; set; }

    [Ignore]
    public DailyReportDelivery[] Deliveries { get; set; }

    /// <summary>
    /// The name is singular, as VisitorIsNone is, against the plural Deliveries list.
    /// </summary>
    public string DeliveriesComments { get; set; }

    public bool DeliveryIsNone { get; set; }

    [Ignore]
    public DailyReportDocument[] Documents { get; set; }

    public string DocumentsComments { get; set; }

    public bool DocumentsIsNone { get; set; }

    [Ignore]
    public DailyReportEquipment[] Equipment { get; set; }

    public string EquipmentComments { get; set; }

    public bool EquipmentIsNone { get; set; }

    [Ignore]
    public DailyReportHealthSafety[] HealthSafety { get; set; }

    public string HealthSafetyComments { get; set; }

    public bool HealthSafetyIsNone { get; set; }

    [Ignore]
    public DailyReportObservation[] Observations { get; set; }

    public string ObservationsComments { get; set; }

    public bool ObservationsIsNone { get; set; }

    [Ignore]
    public DailyReportPhoto[] Photos { get; set; }

    public string PhotosComments { get; set; }

    public bool PhotosIsNone { get; set; }

    [Ignore]
    public ProjectUser ProjectUserReporter { get; set; }

    /// <summary>
    /// Only this id is stored. ProjectUserReporter is ignored by SQLite, so the object has to be
    /// filled again after each load; the reviewer pair works the same way.
    /// </summary>
    public Guid? ProjectUserReporterId { get; set; }

    [Ignore]
    public ProjectUser ProjectUserReviewer { get; set; }

    public Guid? ProjectUserReviewerId { get; set; }

    public string RejectionNote { get; set; }

    [Ignore]
    public User UserCreated { get; set; }

    [Ignore]
    public User UserModified { get; set; }

    public string VisitorComments { get; set; }

    public bool VisitorIsNone { get; set; }

    [Ignore]
    public DailyReportVisitor[] Visitors { get; set; }

    /// <summary>
    /// A single object rather than an array, with no IsNone flag; only WeatherComments is stored
    /// for it.
    /// </summary>
    [Ignore]
    public DailyReportWeather Weather { get; set; }

    public string WeatherComments { get; set; }

    public string WorkforceComments { get; set; }

    public bool WorkforceIsNone { get; set; }

    [Ignore]
    public DailyReportWorkforce[] Workforces { get; set; }
}
