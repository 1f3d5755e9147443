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
        var smartlink = new Smartlink { IsSmartlink = true, IsActive = true, IsPending = isPending };
        smartlink.CopyAreaFrom(documentId, source);
        return smartlink;
    }
}
