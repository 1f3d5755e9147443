namespace LannoDor.Client.Entities.Annotations;

public class Point
{
}
