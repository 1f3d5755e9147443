namespace LannoDor.Client.Entities;

/// <summary>
/// One link area as the document's extracted hyperlink file lists it.
/// </summary>
public class ExtractedHyperlinkData : Callout
{
}
