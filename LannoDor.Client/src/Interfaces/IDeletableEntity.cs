namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// A synced row whose IsDeleted = true tells the client to delete it.
    /// </summary>
    public interface IDeletableEntity
    {
        bool IsDeleted { get; set; }
    }
}
