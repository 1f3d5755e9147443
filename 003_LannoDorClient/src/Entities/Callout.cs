namespace LannoDor.Client.Entities;

public class Callout
{
}
