/*
 * Builds the per-user SQLite store on top of DatabaseConnection, which receives three things from
 * this class: a file name derived from the account, an ordered array of schema and data upgrade
 * steps, and the list of record types. Most upgrade steps are single SQL statements run through
 * ExecuteAsync, some of which take an array of statements that copy a table before it is dropped
 * and renamed. Two steps are methods of this class that move a plain-text column into an encrypted
 * one. Those methods get the encryption service from the MvvmCross container only when they run,
 * not when the connection is built.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Plan;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Client.Entities.Workflow.History;
using LannoDor.Database.Extensions;
using Annotation = LannoDor.Client.Entities.Annotation;
using Folder = LannoDor.Client.Entities.Folder;
using Hyperlink = LannoDor.Client.Entities.Hyperlink;
using RecentlyViewedDocument = LannoDor.Client.Entities.RecentlyViewedDocument;
using WorkflowType = LannoDor.Client.Entities.Workflow.WorkflowType;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Database;

/// <summary>
/// Per-user SQLite store. The file name comes from the account's server id, so each user gets a
/// separate database. Full-text search is turned off for this store (FTSVersion.None).
/// </summary>
internal class UserDatabaseConnection : DatabaseConnection
{
    /// <summary>
    /// Changing this prefix gives a different file name, so an existing user's data would no longer
    /// be found under the new name.
    /// </summary>
    private const string prefix = "user_";

    /// <summary>
    /// The database name is computed by a static call inside the base-constructor arguments, so it
    /// is worked out before the base constructor runs. A null account therefore throws a
    /// NullReferenceException from GetDatabaseName, and the base class is never constructed.
    /// Full-text search is switched off for every instance of this store; nothing in this class can
    /// change that per account. The factory is passed through unchanged and is not kept by this
    /// class. Each UserDatabaseConnection is tied to one account for its whole life; to use another
    /// user's data, build a new instance with that account.
    /// </summary>
    public UserDatabaseConnection(ISqliteConnectionFactoryBase factory, Account account) :
        base(factory, GetDatabaseName(account), Database.Entities.FTSVersion.None)
    {
    }

    /// <summary>
    /// Public and static so the file name can be worked out without opening a connection. For
    /// example, UserServerId 42 gives "user_42.dat".
    /// </summary>
    public static string GetDatabaseName(Account account)
    {
        // The name is built only from the prefix, the account's UserServerId and the ".dat"
        // suffix, with no directory part. Two Account objects with the same UserServerId therefore
        // map to the same file and share one store, while different ids map to separate files. For
        // example, ids 7 and 70 give "user_7.dat" and "user_70.dat". The user's email and other
        // account fields play no part in the name. Changing the prefix, the suffix or the format
        // here has the same effect as changing the prefix constant: existing files would no longer
        // be found.
        return $"{prefix}{account.UserServerId}.dat";
    }

    /// <summary>
    /// Upgrade steps run in array order, and later steps depend on earlier ones. For example,
    /// "UPDATE Layer SET ConnectedWithLayerId = Id" needs the ADD COLUMN step before it. New steps
    /// belong at the end. The Task.CompletedTask entries do nothing, but removing one would shift
    /// the position of every step after it.
    /// </summary>
    protected override Func<Task>[] Migrations => [
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN FavoriteId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN FavoriteIds varchar"),
        () => ExecuteAsync("ALTER TABLE Hyperlink ADD COLUMN HyperlinkShape integer"),
        () => ExecuteAsync("ALTER TABLE CachedAccount ADD COLUMN OfflineFolderStructurePerAccount integer"),
        () => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN IsClosed integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Layer ADD COLUMN Page integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Layer ADD COLUMN ConnectedWithLayerId varchar(36)"),
        () => ExecuteAsync("UPDATE Layer SET ConnectedWithLayerId = Id"),
        () => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN Data varchar"),
        () => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN GroupId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN CalibrationUnitType integer"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN CalibrationRatio real"),
        () => ExecuteAsync("ALTER TABLE AnnotationGroup ADD COLUMN DocumentId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN SerializedDocumentOrderPatterns varchar"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN SerializedPageSizes varchar"),
        () => ExecuteAsync("ALTER TABLE Layer ADD COLUMN IsPublicDefault integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN RetryTiles integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN RetryThumbnail integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN IsChildItemHasError integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Version ADD COLUMN IsActive integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Version ADD COLUMN IsHidden integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN ReviewerCanSeePublicAnnotations integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Layer ADD COLUMN ConnectedWithFolderLayerId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE User ADD COLUMN IsActive integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN UpscaleRatio real"),
        () => ExecuteAsync("UPDATE Project SET ProjectRole = ProjectRole + 1 WHERE ProjectRole > 2"),
        () => ExecuteAsync("UPDATE User SET ProjectRole = ProjectRole + 1 WHERE ProjectRole > 2"),
        () => ExecuteAsync("ALTER TABLE FavoriteItem ADD COLUMN ModifiedOn bigint NOT NULL DEFAULT 1"),
        () => ExecuteAsync("ALTER TABLE FavoriteItem ADD COLUMN IsActive bit default 1"),
        () => ExecuteAsync("ALTER TABLE FavoriteItem ADD COLUMN IsDirty bit default 1"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN ModifiedOn bigint NOT NULL DEFAULT 1"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN IsActive bit default 1"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN IsDirty bit default 1"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN IsDownloaded bit default 0"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN RetryNum integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN Progress real NOT NULL default 0"),
        () => ExecuteAsync(
            "UPDATE DownloadedItem SET IsDownloaded = 1 WHERE IsThumbnailDownloaded = 1 AND IsTilesDownloaded = 1"),
        () => ExecuteAsync(
            "UPDATE DownloadedItem SET RetryNum = RetryTiles WHERE RetryTiles <= RetryThumbnail"),
        () => ExecuteAsync(
            "UPDATE DownloadedItem SET RetryNum = RetryThumbnail WHERE RetryThumbnail < RetryTiles"),
        () => ExecuteAsync(
            "UPDATE DownloadedItem SET Progress = 1 WHERE ProgressTiles = 1 AND ProgressThumbnails = 1"),
        () => ExecuteAsync(new[] {
            "CREATE TABLE DownloadedItem_bak (Id varchar(36) primary key not null, ProjectId varchar(36), Type integer, HasBeenManuallySetOffline integer, HasNewVersionAvailable integer, ParentFolderId varchar(36), FavoriteIds varchar, IsChildItemHasError integer, IsDownloaded integer, RetryNum integer, Progress float)",
            "INSERT INTO DownloadedItem_bak SELECT Id, ProjectId, Type,HasBeenManuallySetOffline,HasNewVersionAvailable,ParentFolderId,FavoriteIds, IsChildItemHasError, IsDownloaded,RetryNum, Progress  FROM DownloadedItem" }),
        () => ExecuteAsync("DROP TABLE DownloadedItem"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem_bak RENAME TO DownloadedItem"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN Permission integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN UserIds varchar"),
        () => ExecuteAsync("ALTER TABLE Favorite ADD COLUMN OwnerId varchar(36)"),
        () => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 7"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN OrganizationId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN MeasureUnitType integer"),
        () => ExecuteAsync("UPDATE Project SET ProjectRole = ProjectRole + 2 WHERE ProjectRole > 1"),
        () => ExecuteAsync("UPDATE User SET ProjectRole = ProjectRole + 2 WHERE ProjectRole > 1"),
        () => ExecuteAsync(
            "UPDATE User SET ProjectRole = 2 WHERE EXISTS (SELECT * FROM Project WHERE User.ProjectId = Project.Id AND User.ProjectRole = 1 AND Project.ReviewerCanSeePublicAnnotations =1)"),
        () => ExecuteAsync(
            "UPDATE Project SET ProjectRole =  2 WHERE ProjectRole = 1 and ReviewerCanSeePublicAnnotations = 1"),
        () => ExecuteAsync(new[] {
            "CREATE TABLE Project_bak (Id varchar(36) primary key not null, Name varchar, LastModified bigint, ProjectRole integer, IsActive integer, SerializedDocumentOrderPatterns varchar, TimezoneId varchar(36), OrganizationId varchar(36))",
            "INSERT INTO Project_bak SELECT Id, Name, LastModified,ProjectRole,IsActive,SerializedDocumentOrderPatterns,TimezoneId, OrganizationId FROM Project" }),
        () => ExecuteAsync("DROP TABLE Project"),
        () => ExecuteAsync("ALTER TABLE Project_bak RENAME TO Project"),
        () => ExecuteAsync("ALTER TABLE AnnotationGroup ADD COLUMN LayerId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE AnnotationGroup ADD COLUMN OwnerId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE AnnotationGroup ADD COLUMN IsDefault bit NOT NULL default 0"),
        () => ExecuteAsync("DELETE FROM DocumentLayerSyncInfo"),
        () => ExecuteAsync("DELETE FROM Annotation WHERE IsDirty = 0"),
        () => ExecuteAsync("DELETE FROM AnnotationGroup WHERE IsDirty = 0"),
        () => ExecuteAsync("DELETE FROM Layer WHERE IsDirty = 0"),
        () => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN Rotation real"),
        () => ExecuteAsync("ALTER TABLE ProjectSync ADD COLUMN RowVersion blob"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN TextExtracted bit NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN NumberOfWords integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN TextSize integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN IsTextSaved bit NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Folder ADD COLUMN FullPath varchar"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN IsTextSearchEnabled bit NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN TextExtractedOn bigint"),
        () => ExecuteAsync("DELETE FROM DocumentLayerSyncInfo"),
        () => ExecuteAsync("DELETE FROM Annotation WHERE AnnotationType = 23"),
        () => ExecuteAsync("ALTER TABLE UserSession ADD COLUMN IsDirty integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Organization ADD COLUMN AuthorizationServerId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE Organization ADD COLUMN PreviousAuthorizationServerId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE DocumentHyperlinkSyncInfo ADD COLUMN RowVersion blob"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN IsHyperlinkSaved bit NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN HyperlinksSize integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Document ADD COLUMN HyperlinksExtractedOn bigint"),
        () => ExecuteAsync(new[] {
            "CREATE TABLE Hyperlink_bak (Id varchar(36) primary key not null, DocumentId varchar(36), Rotation integer, X float, Y float, Width float, Height float, Text varchar, HyperlinkType integer, HyperlinkShape integer)",
            "INSERT INTO Hyperlink_bak SELECT Id,DocumentId,Rotation,X,Y,Width,Height,Text,HyperlinkType,HyperlinkShape FROM Hyperlink" }),
        () => ExecuteAsync("DROP TABLE Hyperlink"),
        () => ExecuteAsync("ALTER TABLE Hyperlink_bak RENAME TO Hyperlink"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN RootId varchar(36)"),
        () => ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN Status integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN StorageUrl varchar(100)"),
        () => ExecuteAsync("ALTER TABLE Issue ADD COLUMN PriorityId varchar(36)"),
        () => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),
        () => ExecuteAsync("DELETE FROM Annotation WHERE AnnotationType = 1001"),
        () => ExecuteAsync("ALTER TABLE ProjectSettings ADD COLUMN AnnotationFilters varchar"),
        () => ExecuteAsync("ALTER TABLE FolderLayer ADD COLUMN IsVisible integer NOT NULL default 1"),
        () => ExecuteAsync("ALTER TABLE Issue ADD COLUMN TasksString varchar"),
        () => Task.CompletedTask,
        () => Task.CompletedTask,
        () => Task.CompletedTask,
        () => Task.CompletedTask,
        () => Task.CompletedTask,
        () => Task.CompletedTask,
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN DisablePublicDefaultLayer integer NOT NULL default 0"),
        () => ExecuteAsync("ALTER TABLE Issue ADD COLUMN LocationId varchar(36)"),
        () => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN ForceAdditionalInformationsOnIssueCompletion INTEGER"),
        () => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),
        () => ExecuteAsync("ALTER TABLE Issue ADD COLUMN CreatedOn bigint"),
        () => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),
        () => ExecuteAsync("ALTER TABLE ProjectSettings ADD COLUMN SyncSearchOnlyLastRevision integer NOT NULL default 0"),
        () => ExecuteAsync(new[] {
            "CREATE TABLE Project_bak (Id varchar(36) primary key not null, Name varchar, LastModified bigint, ProjectRole integer, IsActive integer, SerializedDocumentOrderPatterns varchar, TimezoneId varchar(36), OrganizationId varchar(36), DisablePublicDefaultLayer integer, StorageUrl varchar, ForceAdditionalInformationsOnIssueCompletion integer)",
            "INSERT INTO Project_bak SELECT Id, Name, LastModified, ProjectRole, IsActive, SerializedDocumentOrderPatterns, TimezoneId, OrganizationId, DisablePublicDefaultLayer, StorageUrl, ForceAdditionalInformationsOnIssueCompletion FROM Project" }),
        () => ExecuteAsync("DROP TABLE Project"),
        () => ExecuteAsync("ALTER TABLE Project_bak RENAME TO Project"),
        () => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN IsOnLatestRevision integer default 0"),
        () => ExecuteAsync("ALTER TABLE Hyperlink ADD COLUMN IsSmartlink integer default 0"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN IsDemo integer default 0"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN StartDate bigint"),
        () => ExecuteAsync("ALTER TABLE Project ADD COLUMN EndDate bigint"),
        () => ExecuteAsync("DROP TABLE User"),
		() => ExecuteAsync("DROP TABLE User"),
		() => ExecuteAsync("ALTER TABLE Project ADD COLUMN SettingsString varchar"),
		() => ExecuteAsync("DROP TABLE DailyReport"),
		() => ExecuteAsync("DROP TABLE DailyReportWorkforce"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 10"),
		() => ExecuteAsync("ALTER TABLE DailyReportComment ADD COLUMN Silent integer default 0"),
		() => ExecuteAsync("ALTER TABLE ProjectActivity ADD COLUMN LastUsedDate bigint"),
		() => ExecuteAsync("ALTER TABLE ProjectWorkforce ADD COLUMN LastUsedDate bigint"),
		() => ExecuteAsync("ALTER TABLE Project ADD COLUMN CanCloseIssue integer default 1"),
		() => ExecuteAsync("DROP TABLE DailyReportEquipment"),
		() => ExecuteAsync("ALTER TABLE DailyReportWeather ADD COLUMN DateRequested bigint NULL"),
		() => ExecuteAsync("ALTER TABLE Issue ADD COLUMN FieldValueRelationsString varchar"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),
		() => ExecuteAsync("ALTER TABLE DailyReportComment ADD COLUMN Content varchar"),
		() => ExecuteAsync("ALTER TABLE DailyReportComment ADD COLUMN Badge integer default 0"),
		() => ExecuteAsync("UPDATE DailyReportComment SET Badge = 1 WHERE Text LIKE 'Approved:%' OR Text LIKE 'Approuvé:%'"),
		() => ExecuteAsync("UPDATE DailyReportComment SET Badge = 2 WHERE Text LIKE 'Rejected:%' OR Text LIKE 'Rejeté:%'"),
		() => ExecuteAsync("UPDATE DailyReportComment SET Content = Text"),
		() => ExecuteAsync("UPDATE DailyReportComment SET Content = SUBSTR(Content, 10) WHERE Text LIKE 'Approved:%' OR Text LIKE 'Approuvé:%' OR Text LIKE 'Rejected:%'"),
		() => ExecuteAsync("UPDATE DailyReportComment SET Content = SUBSTR(Content,8) WHERE Text LIKE 'Rejeté:%'"),
		() => ExecuteAsync(new[] {
			"CREATE TABLE DailyReportComment_bak (Id varchar(36) primary key not null, ProjectId varchar(36), DailyReportId varchar(36), UserCreatedId varchar(36), UserModifiedId varchar(36), DateCreated bigint, DateModified bigint, ProjectUserAuthorId varchar(36), ProjectUserAuthorString varchar, Content varchar, Badge integer, Silent integer, IsDeleted integer, IsPublished integer, IsDirty integer)",
			"INSERT INTO DailyReportComment_bak SELECT Id, ProjectId, DailyReportId, UserCreatedId, UserModifiedId , DateCreated , DateModified, ProjectUserAuthorId , ProjectUserAuthorString, Content , Badge , Silent , IsDeleted , IsPublished, IsDirty FROM DailyReportComment" }),
		() => ExecuteAsync("DROP TABLE DailyReportComment"),
		() => ExecuteAsync("ALTER TABLE DailyReportComment_bak RENAME TO DailyReportComment"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 10"),

		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN UploadedOn bigint"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN UploadedBy varchar(36)"),
		() => Task.CompletedTask,
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 10"),
		() => ExecuteAsync("ALTER TABLE Organization ADD COLUMN IsTrial bit"),
		() => ExecuteAsync("ALTER TABLE Issue ADD COLUMN FilesString varchar"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 6"),

		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 10"),
		() => Task.CompletedTask,
		() => ExecuteAsync("ALTER TABLE WorkflowFilterField ADD COLUMN WorkflowTypeId varchar(36)"),
		() => ExecuteAsync("ALTER TABLE WorkflowFilterValue ADD COLUMN WorkflowTypeId varchar(36)"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN MoreInformation"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN Resolution"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN OrganizationDailyReport integer default 0"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN OrganizationWorkflow integer default 0"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN OrganizationRFI integer default 0"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN ProjectUserAssigneeIdsString varchar"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DROP TABLE WorkflowType"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("ALTER TABLE Organization ADD COLUMN CanManageProjects integer default 0"),
		() => ExecuteAsync("ALTER TABLE WorkflowType ADD COLUMN IsReadOnly bit NOT NULL default 0"),
		() => ExecuteAsync("ALTER TABLE WorkflowType ADD COLUMN IsDisabled bit NOT NULL default 0"),
		() => ExecuteAsync("ALTER TABLE WorkflowType ADD COLUMN IsDeletable bit NOT NULL default 0"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("ALTER TABLE WorkflowStatus ADD COLUMN BorderColor varchar"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE RFI"),
		() => ExecuteAsync("ALTER TABLE LicensedModules DROP COLUMN RFI"),
		() => ExecuteAsync("ALTER TABLE LicensedModules DROP COLUMN OrganizationRFI"),
		() => ExecuteAsync("DROP TABLE WorkflowHistory"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("DROP TABLE WorkflowHistory"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE WorkflowHistory"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE WorkflowHistory"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN DiciplineIdsString varchar"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN CostImpact real"),
		() => ExecuteAsync("ALTER TABLE Workflow ADD COLUMN ScheduleImpact real"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),

		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterField"),
		() => ExecuteAsync("DROP TABLE WorkflowFilterValue"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("ALTER TABLE DailyReportPhoto ADD COLUMN Extension varchar default '.jpg'"),
		() => ExecuteAsync("ALTER TABLE WorkflowPhoto ADD COLUMN Extension varchar default '.jpg'"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN FileExtension varchar"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN IsDrawing bit default false"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN Size real"),
		() => ExecuteAsync("ALTER TABLE ProjectSync ADD COLUMN LastSuccessfullSync bigint"),
		() => ExecuteAsync("ALTER TABLE Project ADD COLUMN IsReadOnly bit default false"),
		() => ExecuteAsync("ALTER TABLE WorkflowDocument ADD COLUMN IsViewable bit default false"),
		() => ExecuteAsync("ALTER TABLE DailyReportDocument ADD COLUMN IsViewable bit default false"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 11"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 10"),
		() => ExecuteAsync("DROP TABLE TakeoffSnapshotDocument"),
		() => ExecuteAsync("DROP TABLE SmartPathAnnotation"),
		() => ExecuteAsync("DROP TABLE SmartPathGeometry"),
		() => ExecuteAsync("DROP TABLE SmartPathLabel"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN HasTakeoffs bit default false"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN IsOriginal bit default false"),
		() => ExecuteAsync("ALTER TABLE Document ADD COLUMN IsReuploaded bit default false"),
		() => ExecuteAsync("ALTER TABLE SmartPathGeometry ADD COLUMN IsScaleMetric bit default false"),
		() => ExecuteAsync("ALTER TABLE SmartPathGeometry ADD COLUMN ScaleType varchar default 'Architectural'"),
		MigrateSharedAccessSignatureToEncryptedStorage,
		MigrateUserEmailToEncryptedStorage,
		() => ExecuteAsync("ALTER TABLE Project ADD COLUMN StatusType INTEGER NOT NULL DEFAULT 1"),
		() => ExecuteAsync("ALTER TABLE WorkflowPin ADD COLUMN DateCreated bigint"),
		() => ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Document_RevisionOf ON Document(RevisionOf)"),
		() => ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_ProjectSync_ProjectId_ProjectSyncType ON ProjectSync(ProjectId, ProjectSyncType)"),
		() => ExecuteAsync("ALTER TABLE CustomFormDTO ADD COLUMN Definition varchar"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN CustomForms integer default 0"),
		() => ExecuteAsync("ALTER TABLE CustomFormDTO ADD COLUMN RootVersionId bigint default 0"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN OrganizationCustomForms integer default 0"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN Scheduler integer default 0"),
		() => ExecuteAsync("ALTER TABLE LicensedModules ADD COLUMN OrganizationScheduler integer default 0"),
		() => ExecuteAsync("DELETE FROM ProjectSync WHERE ProjectSyncType = 14"),
		() => ExecuteAsync("ALTER TABLE Annotation ADD COLUMN LineStyle integer"),
		() => ExecuteAsync("DELETE FROM DocumentLayerSyncInfo")
	];

    /// <summary>
    /// Record types kept in this store. SmartPath and TakeoffSnapshot tables are dropped by upgrade
    /// steps, but their types are still listed here.
    /// </summary>
    protected override Type[] Entities => new Type[] {
        typeof(Annotation),
        typeof(AnnotationGroup),
        typeof(Document),
        typeof(Database.Entities.DocumentSetting),
        typeof(DocumentSmartlinkSyncInfo),
        typeof(DocumentLayerSyncInfo),
        typeof(DownloadedItem),
        typeof(Favorite),
        typeof(FavoriteItem),
        typeof(Folder),
        typeof(FolderLayer),
        typeof(Hyperlink),
        typeof(Smartlink),
        typeof(Issue),
        typeof(IssueCategory),
        typeof(IssueType),
        typeof(IssueLocation),
        typeof(IssueCustomField),
        typeof(IssueCustomValue),
        typeof(IssuePriority),
        typeof(IssuePhoto),
        typeof(IssueHistory),
        typeof(IssueComment),
        typeof(IssueFile),
        typeof(IssueTask),
        typeof(Layer),
        typeof(Organization),
        typeof(CustomFormDTO),
        typeof(CustomFormReferenceDataDTO),
        typeof(CustomFormProjectForm),
        typeof(CustomFormSubmissionUpload),
        typeof(CustomFormDraft),
        typeof(Project),
        typeof(ProjectSettings),
        typeof(ProjectSync),
        typeof(RecentlyViewedDocument),
        typeof(Database.Entities.Setting),
        typeof(Database.Entities.SharedAccessSignature),
        typeof(Tag),
        typeof(Database.Entities.User),
        typeof(Version),
        typeof(DailyReport),
        typeof(DailyReportWeather),
        typeof(DailyReportWorkforce),
        typeof(DailyReportEquipment),
        typeof(DailyReportObservation),
        typeof(DailyReportHealthSafety),
        typeof(DailyReportDelivery),
        typeof(DailyReportComment),
        typeof(DailyReportPhoto),
        typeof(ProjectWorkforce),
        typeof(ProjectEquipment),
        typeof(ProjectActivity),
        typeof(LicensedModules),
        typeof(DailyReportVisitor),
		typeof(Workflow),
		typeof(WorkflowStatus),
		typeof(WorkflowType),
		typeof(DailyReportDocument),
		typeof(WorkflowComment),
		typeof(WorkflowFilterField),
		typeof(WorkflowFilterValue),
		typeof(WorkflowPhoto),
		typeof(WorkflowDocument),
		typeof(WorkflowPriority),
		typeof(WorkflowHistory),
		typeof(Discipline),
		typeof(WorkflowFile),
		typeof(WorkflowPin),
		typeof(SmartPathAnnotation),
		typeof(SmartPathGeometry),
		typeof(SmartPathLabel),
		typeof(SmartPathGeometryLabelRelation),
		typeof(TakeoffSnapshot),
		typeof(TakeoffSnapshotDocument),
		typeof(TakeoffSnapshotPermission),
		typeof(PlanItem),
		typeof(PlanItemResource),
		typeof(PlanResource),
	};

    /// <summary>
    /// Moves SharedAccessSignature tokens from the plain Token column into EncryptedToken. It can
    /// be run again: rows that already have an EncryptedToken, or have no Token, are skipped.
    /// </summary>
    private async Task MigrateSharedAccessSignatureToEncryptedStorage()
    {
        // Nothing to migrate if the table doesn't exist
        string tableName = "SharedAccessSignature";
        // The table may be absent on this database, in which case there is nothing to move.
        if (!await Connection.TableExistsAsync(tableName))
        {
            // Returning early also skips the ALTER, so no column is added to a table that does not
            // exist.
            return;
        }

        // Add encrypted token column if it doesn't exist
        if (!await Connection.ColumnExists(tableName, "EncryptedToken"))
        {
            // The column is added only when missing, so a second run does not fail on a duplicate
            // column.
            await ExecuteAsync("ALTER TABLE SharedAccessSignature ADD COLUMN EncryptedToken varchar");
        }

        // Migrate existing tokens: read all unencrypted tokens into memory,
        // encrypt and update them one by one.
        var signatures = await Connection.QueryAsync<Database.Entities.Legacy.SharedAccessSignature>(
            "SELECT * FROM SharedAccessSignature WHERE Token IS NOT NULL AND Token != '' AND (EncryptedToken IS NULL OR EncryptedToken = '')");

        // The encryption service is resolved only when at least one row needs encrypting. A
        // database with no plain tokens therefore completes this step without it.
        if (signatures.Count > 0)
        {
            // The service is resolved from the MvvmCross container at the moment this upgrade step
            // runs. A service must therefore already be registered whenever a database that still
            // has plain tokens is opened. If resolution fails, the exception ends the step before
            // any row is changed, and every token stays in the Token column. The same instance
            // encrypts every row in the loop below. For example, if the query returns three rows,
            // Resolve is called once and Encrypt and the UPDATE each run three times, once for
            // every row read.
            var encryptionService = Mvx.IoCProvider.Resolve<Client.Interfaces.IFieldEncryptionService>();
            // Each row is written in its own statement. If the step fails partway, the rows
            // already written stay encrypted and the query on a later run picks up the rest.
            foreach (var sas in signatures)
            {
                // The result is stored as given. An exception from Encrypt ends the step, and the
                // remaining rows stay in plain text.
                string encryptedToken = encryptionService.Encrypt(sas.Token);
                // The encrypted value is set and Token is cleared in one statement, so a row never
                // ends up with both. The row is matched on ProjectId, and every row with that
                // ProjectId receives this value.
                await Connection.ExecuteAsync(
                    "UPDATE SharedAccessSignature SET EncryptedToken = ?, Token = NULL WHERE ProjectId = ?",
                    encryptedToken, sas.ProjectId);
            }
        }
    }

    /// <summary>
    /// Moves User.Email into EncryptedEmail. Rows that already have an EncryptedEmail, or have no
    /// Email, are skipped, so the step can be run again.
    /// </summary>
    private async Task MigrateUserEmailToEncryptedStorage()
    {
        // Nothing to migrate if the table doesn't exist
        string tableName = "User";
        // Earlier upgrade steps drop the User table, so it may not exist at this point.
        if (!await Connection.TableExistsAsync(tableName))
        {
            // Returning early also skips adding the EncryptedEmail column.
            return;
        }

        // Add encrypted email column if it doesn't exist
        if (!await Connection.ColumnExists(tableName, "EncryptedEmail"))
        {
            // The column is added only when missing, so a repeated run does not fail on a
            // duplicate column.
            await ExecuteAsync("ALTER TABLE User ADD COLUMN EncryptedEmail varchar");
        }

        // Migrate existing users: read all plain-text emails into memory,
        // encrypt and update them one by one.
        var users = await Connection.QueryAsync<Database.Entities.Legacy.User>(
            "SELECT * FROM User WHERE Email IS NOT NULL AND Email != '' AND (EncryptedEmail IS NULL OR EncryptedEmail = '')");

        // The encryption service is resolved only when there are plain emails to encrypt.
        if (users.Count > 0)
        {
            // As in the token step, the container lookup happens only here, so opening a database
            // with no plain-text emails does not need the encryption service at all. For example,
            // with four User rows where one already has an EncryptedEmail and one has an empty
            // Email, the query returns two rows. Resolve then runs once, and Encrypt and the
            // UPDATE each run twice. Because each UPDATE matches on Id, each statement changes
            // only the row it was read from. The other two rows are left as they were.
            var encryptionService = Mvx.IoCProvider.Resolve<Client.Interfaces.IFieldEncryptionService>();
            // Rows are updated one at a time. After a failure, the rows already done keep their
            // encrypted value and are skipped on the next run.
            foreach (var user in users)
            {
                // An exception thrown here stops the step, and the remaining emails stay in plain
                // text.
                string encryptedEmail = encryptionService.Encrypt(user.Email);
                // Email is cleared in the same statement that sets EncryptedEmail, so no row holds
                // both. The row is matched by its Id.
                await Connection.ExecuteAsync(
                    "UPDATE User SET EncryptedEmail = ?, Email = NULL WHERE Id = ?",
                    encryptedEmail, user.Id);
            }
        }
    }
}
