using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities;

/// <summary>
/// A link area a user made or retargeted; a pending one is not yet confirmed by the server.
/// </summary>
public class Smartlink : Callout, IKeyEntity, IDocumentRelatedEntity, IActiveEntity
{
    [PrimaryKey]
    public new Guid Id { get => base.Id; set => base.Id = value; }

    public bool IsActive { get; set; }

    public bool IsPending { get; set; }

    public static Smartlink CreateSmartlink(Guid documentId, Callout source, bool isPending)
    {
        return new Smartlink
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
            IsSmartlink = true,
            IsActive = true,
            IsPending = isPending,
        };
    }
}
