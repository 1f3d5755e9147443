namespace LannoDor.Client.Entities.Sync
{
    /// <summary>
    /// One page of a row-version sync: the rows changed in the window, and where the next page
    /// starts. IsSyncCompleted is set on the last page.
    /// </summary>
    public class EntitySync<T>
    {
        public T[] Data { get; set; }

        public bool IsSyncCompleted { get; set; }

        public byte[] NextRowVersion { get; set; }

        public byte[] EndRowVersion { get; set; }
    }
}
