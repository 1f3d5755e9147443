namespace LannoDor.Client.Entities.Annotations;

public enum HyperlinkInfoType
{
    Document,
    DocumentExternalHyperlink,
    Internal,
    InternalHyperlink,
    Url,
    Website,
    ExternalLink,
    InternalLink,
}
