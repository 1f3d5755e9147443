using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// One revision of a file in a project. Revisions of a file point at the first one through
    /// RevisionOf; IsCurrentRevision marks the latest.
    /// </summary>
    public class Document : IKeyEntity, IActiveEntity, IProjectRelatedEntity, ISearchableItem
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        [Indexed]
        public Guid? ParentFolderId { get; set; }

        public bool IsActive { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string OriginalFileName { get; set; }

        public int OriginalPageNumber { get; set; }

        /// <summary>
        /// With its leading dot, e.g. ".pdf".
        /// </summary>
        public string FileExtension { get; set; }

        public string SheetNumber { get; set; }

        public Guid? RevisionOf { get; set; }

        public Guid? InitialRevisionId { get; set; }

        public string RevisionName { get; set; }

        public bool IsCurrentRevision { get; set; }

        /// <summary>
        /// The first upload of the file, as opposed to a later revision.
        /// </summary>
        public bool IsOriginal { get; set; }

        /// <summary>
        /// The revision was uploaded again over an earlier one.
        /// </summary>
        public bool IsReuploaded { get; set; }

        public Guid VersionSetId { get; set; }

        public string VersionName { get; set; }

        public DateTimeOffset VersionDate { get; set; }

        public DateTimeOffset? UploadedOn { get; set; }

        public Guid? UploadedBy { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// The page's resolution, in pixels per inch of the drawing.
        /// </summary>
        public int XRes { get; set; }

        public int YRes { get; set; }

        public int Rotation { get; set; }

        public int PageCount { get; set; }

        /// <summary>
        /// Size of the original file, in bytes.
        /// </summary>
        public double Size { get; set; }

        public long TilesSize { get; set; }

        public long ThumbnailsSize { get; set; }

        public long TextSize { get; set; }

        public long HyperlinksSize { get; set; }

        public decimal? UpscaleRatio { get; set; }

        public decimal? CalibrationRatio { get; set; }

        public UnitType CalibrationUnitType { get; set; }

        public DisplayUnitType MeasureUnitType { get; set; }

        public bool HasAnnotations { get; set; }

        public bool HasMyAnnotations { get; set; }

        public bool HasPublicAnnotations { get; set; }

        public bool HasSharedAnnotations { get; set; }

        public bool HasTakeoffs { get; set; }

        public bool HasWorkflows { get; set; }

        public bool TextExtracted { get; set; }

        public DateTimeOffset? TextExtractedOn { get; set; }

        public int NumberOfWords { get; set; }

        /// <summary>
        /// Local: the document's text is stored in the search database.
        /// </summary>
        public bool IsTextSaved { get; set; }

        public bool HyperlinksParsed { get; set; }

        public DateTimeOffset? HyperlinksExtractedOn { get; set; }

        /// <summary>
        /// Local: the document's hyperlinks are stored.
        /// </summary>
        public bool IsHyperlinkSaved { get; set; }

        /// <summary>
        /// Sizes of pages that differ from Width x Height, by page number, stored as JSON.
        /// </summary>
        public string SerializedPageSizes { get; set; }

        [Ignore]
        public Dictionary<int, Size> PageSizes
        {
            get => string.IsNullOrEmpty(SerializedPageSizes) ? new Dictionary<int, Size>() : JsonConvert.DeserializeObject<Dictionary<int, Size>>(SerializedPageSizes);
            set => SerializedPageSizes = value == null ? null : JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Tag names as the server sends them; stored apart in the Tag table.
        /// </summary>
        [Ignore]
        public string[] Tags { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Local: whether the document is available offline; filled from the downloaded items.
        /// </summary>
        [Ignore, JsonIgnore]
        public DownloadStatus DownloadStatus { get; set; }

        [Ignore, JsonIgnore]
        public bool IsDeleted => !IsActive;

        [Ignore, JsonIgnore]
        public bool IsMultipage => PageCount > 1;

        [Ignore, JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Title) ? Name : Title;

        [Ignore, JsonIgnore]
        public string[] SearchableText => new[] { Name, Title, FileExtension };

        public long GetSizeInKb() => (long)Math.Ceiling((Size + TilesSize + ThumbnailsSize + TextSize + HyperlinksSize) / 1024d);
    }
}
