namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A named set of documents and folders to put in an exported archive.
    /// </summary>
    public class ExportArchiveDocumentSet
    {
        public string Name { get; set; }

        public List<Guid> DocumentIds { get; set; }

        public List<Guid> FolderIds { get; set; }
    }
}
