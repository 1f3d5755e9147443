namespace LannoDor.Client.Entities;

/// <summary>
/// A link area on a page, as the hyperlink, smartlink and extracted-link rows share it. X, Y, Width
/// and Height are fractions of the page; Rotation is in degrees.
/// </summary>
public class Callout
{
    public Guid Id { get; set; }

    public Guid DocumentId { get; set; }

    public float X { get; set; }

    public float Y { get; set; }

    public float Width { get; set; }

    public float Height { get; set; }

    public int Rotation { get; set; }

    public string Text { get; set; }

    public HyperlinkType HyperlinkType { get; set; }

    public HyperlinkShape HyperlinkShape { get; set; }

    public bool IsSmartlink { get; set; }
}
