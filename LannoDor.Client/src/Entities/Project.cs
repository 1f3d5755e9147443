using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities
{
    public class Project : IKeyEntity, IActiveEntity, ISearchableItem
    {
        private readonly JsonColumn<ProjectInfoSettings> _settings = new();

        [PrimaryKey]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string ProjectCode { get; set; }

        public DateTimeOffset LastModified { get; set; }

        public ProjectRole ProjectRole { get; set; }

        public bool IsActive { get; set; }

        public ProjectStatusType StatusType { get; set; }

        public Guid? OrganizationId { get; set; }

        public Guid? TimezoneId { get; set; }

        public bool DisablePublicDefaultLayer { get; set; }

        public bool ForceAdditionalInformationsOnIssueCompletion { get; set; }

        public bool CanCloseIssue { get; set; } = true;

        public bool IsReadOnly { get; set; }

        public bool IsDemo { get; set; }

        public DateTimeOffset? StartDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }

        public string StorageUrl { get; set; }

        /// <summary>
        /// The file-name patterns documents are ordered by, stored as JSON.
        /// </summary>
        public string SerializedDocumentOrderPatterns { get; set; }

        /// <summary>
        /// The project information settings, stored as JSON.
        /// </summary>
        public string SettingsString { get => _settings.Json; set => _settings.Json = value; }

        [Ignore, JsonIgnore]
        public Uri StorageUri => string.IsNullOrEmpty(StorageUrl) ? null : new Uri(StorageUrl);

        [Ignore]
        public string[] DocumentOrderPatterns
        {
            get => string.IsNullOrEmpty(SerializedDocumentOrderPatterns) ? Array.Empty<string>() : JsonConvert.DeserializeObject<string[]>(SerializedDocumentOrderPatterns);
            set => SerializedDocumentOrderPatterns = value == null ? null : JsonConvert.SerializeObject(value);
        }

        [Ignore]
        public ProjectInfoSettings Settings { get => _settings.Value; set => _settings.Value = value; }

        /// <summary>
        /// Filled by the caller from the Timezone table (TimezoneId).
        /// </summary>
        [Ignore, JsonIgnore]
        public Timezone Timezone { get; set; }

        /// <summary>
        /// Filled by the caller with the project's issue types.
        /// </summary>
        [Ignore, JsonIgnore]
        public IssueType[] IssueTypes { get; set; }

        [Ignore, JsonIgnore]
        public string[] SearchableText => new[] { Name };
    }

    /// <summary>
    /// Project information set on the server: where the site is and which units its weather uses.
    /// </summary>
    public class ProjectInfoSettings
    {
        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public UnitType WeatherUnit { get; set; }
    }
}
