namespace LannoDor.Client.Entities;

/// <summary>
/// The hyperlink extraction state of a project's documents, used to bring older local databases
/// up to date.
/// </summary>
public class HyperlinkMigrationResponse
{
    public HyperlinkMigrationData[] HyperlinkMigrations { get; set; }
}

public class HyperlinkMigrationData
{
    public Guid DocumentId { get; set; }

    public DateTimeOffset? HyperlinksExtractedOn { get; set; }

    public bool HyperlinksParsed { get; set; }

    public long HyperlinksSize { get; set; }
}
