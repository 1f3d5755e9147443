namespace LannoDor.Client.Entities.Stats
{
    /// <summary>
    /// A bearer token for the stats service, and when it runs out.
    /// </summary>
    public class StatsToken
    {
        public string Token { get; set; }

        public DateTimeOffset Expiration { get; set; }
    }
}
