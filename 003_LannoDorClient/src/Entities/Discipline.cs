using SQLite;

namespace LannoDor.Client.Entities;

public class Discipline
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsActive { get; set; }

    public string Name { get; set; }

    public int Order { get; set; }

    public Guid ProjectId { get; set; }
}
