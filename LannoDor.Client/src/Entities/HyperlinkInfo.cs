using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Client.Entities;

/// <summary>
/// Where a hyperlink annotation points: a document page (with its folder and name) or a URL.
/// </summary>
public class HyperlinkInfo
{
    public HyperlinkInfoType Type { get; set; }

    public Guid? TargetDocumentId { get; set; }

    public string TargetDocumentName { get; set; }

    public int TargetDocumentPage { get; set; }

    public Guid? FolderId { get; set; }

    public string Url { get; set; }

    public bool IconMode { get; set; }
}
