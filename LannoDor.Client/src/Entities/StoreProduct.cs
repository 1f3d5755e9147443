namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A product sold in an app store, as the server lists it for that store.
    /// </summary>
    public class StoreProduct
    {
        public string ProductId { get; set; }
    }

    /// <summary>
    /// The app store a device buys through.
    /// </summary>
    public enum Store
    {
        None,
        AppStore,
        GooglePlay,
        MicrosoftStore,
    }
}
