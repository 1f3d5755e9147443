namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The answer to a batch update: the ids of the rows the server took.
    /// </summary>
    public class UpdateResult
    {
        public Guid[] Ids { get; set; }
    }
}
