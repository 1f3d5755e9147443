namespace LannoDor.Client.Entities.Annotations;

public class Measures
{
}
