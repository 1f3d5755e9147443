using LannoDor.Client.Entities;

namespace LannoDor.Core.Entities;

/// <summary>
/// A parsed hyperlink from a document with its position and target.
/// </summary>
public class ParsedHyperlink
{
    /// <summary>
    /// Identity of this hyperlink record; SourceDocumentId is the document it was parsed from,
    /// TargetDocumentId the optional document it points to.
    /// </summary>
    public Guid Id { get; set; }
    public Guid SourceDocumentId { get; set; }
    public HyperlinkType HyperlinkType { get; set; }
    public int Height { get; set; }
    public int Width { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string Url { get; set; }
    public Guid? TargetDocumentId { get; set; }
    public int Rotation { get; set; }
    public HyperlinkShape HyperlinkShape { get; set; }

    /// <summary>Raw position text from the document, e.g. "10|409|235|47|false|false".</summary>
    public string RawText { get; set; }

    /// <summary>True when this hyperlink should trigger a navigation action on click.</summary>
    public bool CanNavigate =>
        HyperlinkType == HyperlinkType.External && !string.IsNullOrWhiteSpace(Url)
        || TargetDocumentId.HasValue;
}
