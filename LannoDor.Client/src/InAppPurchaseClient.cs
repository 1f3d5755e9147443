using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// Subscriptions bought in an app store, under purchases/.
    /// </summary>
    public class InAppPurchaseClient
    {
        private readonly HttpClient _httpClient;

        public InAppPurchaseClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<StoreProduct[]>> GetProducts(Store store)
        {
            return _httpClient.GetAsync($"purchases/products?store={store}").ToServerResult<StoreProduct[]>();
        }

        /// <summary>
        /// Hands the store's receipt to the server, which checks it with the store.
        /// </summary>
        public Task<ServerResult> SetPurchaseReceipt(string receipt, Store store)
        {
            return _httpClient.PostAsJsonAsync("purchases/receipts", new { Receipt = receipt, Store = store }).ToServerResult();
        }
    }
}
