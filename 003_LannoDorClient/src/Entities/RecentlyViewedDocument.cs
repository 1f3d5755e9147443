namespace LannoDor.Client.Entities
{
    public class RecentlyViewedDocument
    {
    }
}
