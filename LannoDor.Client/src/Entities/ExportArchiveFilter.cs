namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Which revisions, file types and annotations go into an exported archive.
    /// </summary>
    public class ExportArchiveFilter
    {
        public string SearchString { get; set; }

        public List<string> Tags { get; set; }

        public List<Guid> VersionIds { get; set; }

        public List<Guid> FolderLayerIds { get; set; }

        public bool IncludeAllRevisions { get; set; }

        public bool IncludeAllFileTypes { get; set; }

        public bool HasMyAnnotations { get; set; }

        public bool HasPublicAnnotations { get; set; }

        public bool HasSharedAnnotations { get; set; }
    }
}
