namespace LannoDor.Client.Entities;

public class ExportStamp
{
}
