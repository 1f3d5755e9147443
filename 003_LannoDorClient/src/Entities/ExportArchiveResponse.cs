namespace LannoDor.Client.Entities;

public class ExportArchiveResponse
{
}
