namespace LannoDor.Client.Entities
{
    public class DocumentSmartlinkSyncInfo
    {
    }
}
