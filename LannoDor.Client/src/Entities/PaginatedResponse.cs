namespace LannoDor.Client.Entities
{
    /// <summary>
    /// One page of a listing; IsCompleted is set on the last page.
    /// </summary>
    public class PaginatedResponse<T>
    {
        public T[] Data { get; set; }

        public bool IsCompleted { get; set; }
    }
}
