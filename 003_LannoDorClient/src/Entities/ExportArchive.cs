namespace LannoDor.Client.Entities;

public class ExportArchive
{
}
