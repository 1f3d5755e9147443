namespace LannoDor.Client.Entities;

public class Discipline
{
}
