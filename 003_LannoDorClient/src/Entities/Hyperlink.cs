using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities;

/// <summary>
/// A link area stored for a document, extracted from it or made from a smartlink.
/// </summary>
public class Hyperlink : Callout, IKeyEntity, IDocumentRelatedEntity
{
    [PrimaryKey]
    public new Guid Id { get => base.Id; set => base.Id = value; }

    public string SequenceNumber { get; set; }

    /// <summary>
    /// Copies the link area of source onto a new row of documentId. A source without an id (an
    /// extracted link) gets a new one.
    /// </summary>
    public static Hyperlink CreateHyperlink(Guid documentId, Callout source, bool isSmartlink)
    {
        return new Hyperlink
        {
            Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id,
            DocumentId = documentId,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            Rotation = source.Rotation,
            Text = source.Text,
            HyperlinkType = source.HyperlinkType,
            HyperlinkShape = source.HyperlinkShape,
            IsSmartlink = isSmartlink,
        };
    }
}
