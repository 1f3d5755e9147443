namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// A synced row whose IsActive = false tells the client to delete it.
    /// </summary>
    public interface IActiveEntity
    {
        bool IsActive { get; set; }
    }
}
