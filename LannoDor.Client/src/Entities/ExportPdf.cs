namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A document exported to PDF on the server; callers poll it until Status is Done, then Url
    /// holds the file.
    /// </summary>
    public class ExportPdf
    {
        public Guid Id { get; set; }

        public Guid DocumentId { get; set; }

        public ExportStatus Status { get; set; }

        public string Url { get; set; }

        public string FileName { get; set; }
    }
}
