namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The smartlinks of one or more documents changed since what was asked for; RequestDate and
    /// RowVersion are where to ask from next time.
    /// </summary>
    public class SmartlinksRepresentation
    {
        public List<Smartlink> Hyperlinks { get; set; } = new List<Smartlink>();

        public DateTimeOffset RequestDate { get; set; }

        public byte[] RowVersion { get; set; }
    }

    /// <summary>
    /// Asks for the smartlinks of several documents, each from its own sync point.
    /// </summary>
    public class SyncDocumentRequest
    {
        public IList<DocumentToSync> Documents { get; set; } = new List<DocumentToSync>();

        public class DocumentToSync
        {
            public Guid DocumentId { get; set; }

            public DateTimeOffset? ModifiedSince { get; set; }

            public byte[] RowVersion { get; set; }
        }
    }

    public class DeleteSmartlinksRequest
    {
        public Smartlink[] Smartlinks { get; set; }
    }
}
