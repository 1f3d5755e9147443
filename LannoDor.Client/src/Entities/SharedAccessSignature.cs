namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A storage access token and the time it stops working.
    /// </summary>
    public class SharedAccessSignature
    {
        public string Token { get; set; }

        public DateTimeOffset Expiration { get; set; }
    }
}
