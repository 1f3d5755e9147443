namespace LannoDor.Client.Entities
{
    public class ExportArchiveDocumentSet
    {
    }
}
