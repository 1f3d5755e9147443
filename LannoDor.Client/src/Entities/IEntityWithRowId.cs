namespace LannoDor.Client.Entities
{
    /// <summary>
    /// An entity read together with the SQLite rowid of its row; T is the entity it extends.
    /// </summary>
    public interface IEntityWithRowId<T>
    {
        long RowId { get; set; }
    }
}
