namespace LannoDor.Client.Entities;

public class HyperlinkMigrationResponse
{
}
