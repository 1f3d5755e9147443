namespace LannoDor.Client.Entities;

public class HyperlinkInfo
{
}
