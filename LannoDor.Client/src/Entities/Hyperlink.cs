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
    /// A new row of documentId with the link area of source.
    /// </summary>
    public static Hyperlink CreateHyperlink(Guid documentId, Callout source, bool isSmartlink)
    {
        var hyperlink = new Hyperlink { IsSmartlink = isSmartlink };
        hyperlink.CopyAreaFrom(documentId, source);
        return hyperlink;
    }
}
