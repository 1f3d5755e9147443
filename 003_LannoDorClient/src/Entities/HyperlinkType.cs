namespace LannoDor.Client.Entities;

public enum HyperlinkType
{
    Document,
    External,
    Link,
    PageNumber,
    SheetName,
    SmartLink,
    Url,
}
