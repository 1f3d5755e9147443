namespace LannoDor.Client.Entities;

public class Annotation
{
}
