namespace LannoDor.Client.Entities;

public class Stamp
{
}
