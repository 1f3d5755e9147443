namespace LannoDor.Client.Entities;

/// <summary>
/// Asks the server to pack documents into an archive (or a share link when IsShare).
/// </summary>
public class ExportArchive
{
    public bool IsShare { get; set; }

    public ContentDefinition ContentDefinition { get; set; }
}

public class ContentDefinition
{
    public ArchiveType ArchiveType { get; set; }

    public List<ExportArchiveDocumentSet> DocumentSets { get; set; }

    public ExportArchiveFilter Filters { get; set; }
}
