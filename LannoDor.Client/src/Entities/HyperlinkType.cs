namespace LannoDor.Client.Entities;

public enum HyperlinkType
{
    Document,
    External,
    Link,
    PageNumber,
    SheetName,
    SmartLink,
    // A link to a web page: ParsedHyperlink names it External, the rest of the code Url.
    Url = External,
}
