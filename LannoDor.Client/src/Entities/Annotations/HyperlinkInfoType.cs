namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// Where a hyperlink annotation points: a document of the project, or a web address. The callers
/// name each of the two in several ways.
/// </summary>
public enum HyperlinkInfoType
{
    Document,
    Url,
    Internal = Document,
    InternalLink = Document,
    InternalHyperlink = Document,
    Website = Url,
    ExternalLink = Url,
    DocumentExternalHyperlink = Url,
}
