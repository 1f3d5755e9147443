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

    /// <summary>
    /// Copies the link area of source onto this row of documentId. A source without an id (an
    /// extracted link) gets a new one.
    /// </summary>
    protected void CopyAreaFrom(Guid documentId, Callout source)
    {
        Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id;
        DocumentId = documentId;
        X = source.X;
        Y = source.Y;
        Width = source.Width;
        Height = source.Height;
        Rotation = source.Rotation;
        Text = source.Text;
        HyperlinkType = source.HyperlinkType;
        HyperlinkShape = source.HyperlinkShape;
    }
}
