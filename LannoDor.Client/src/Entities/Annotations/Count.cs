namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// What a count group keeps in its Data column (as JSON): the size of new count marks.
/// </summary>
public class Count
{
    public CountType Type { get; set; }

    public Size DefaultSize { get; set; }

    public DateTimeOffset? OriginalCreatedOn { get; set; }
}

public enum CountType
{
    Count,
    ExcludeAreaCount,
}
