namespace LannoDor.Client.Entities
{
    public class ExportArchiveFilter
    {
    }
}
