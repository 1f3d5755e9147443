using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A Project with the rowid of its row; it maps onto the Project table, so it can be written back
    /// as a Project.
    /// </summary>
    [Table(nameof(Project))]
    public class ProjectWithRowId : Project, IEntityWithRowId<Project>
    {
        public long RowId { get; set; }
    }
}
