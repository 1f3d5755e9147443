namespace LannoDor.Client.Entities
{
    public class DocumentLayerSyncInfo
    {
    }
}
