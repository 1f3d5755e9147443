/*
 * Bridges the server's product list and the device's billing store. GetProducts asks the server
 * which product ids exist for this device's store, then asks the billing service for their
 * details. PurchaseItem goes straight to the billing service, and SetPurchaseReceipt sends a
 * receipt string to the server for the same store.
 */
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Enums;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public class InAppPurchaseService
    {
        private readonly IInAppBillingService _inAppBillingService;
        private readonly InAppPurchaseClient _inAppPurchaseClient;
        private readonly IDeviceInfo _deviceInfo;
        private readonly ILogger _logger;

        public InAppPurchaseService(
            IInAppBillingService inAppBillingService,
            InAppPurchaseClient inAppPurchaseClient,
            IDeviceInfo deviceInfo,
            ILoggerFactory loggerFactory)
        {
            _inAppBillingService = inAppBillingService;
            _inAppPurchaseClient = inAppPurchaseClient;
            _deviceInfo = deviceInfo;
            _logger = loggerFactory.GetLogger<InAppPurchaseService>();
        }
        
        public async Task<InAppPurchaseProduct[]> GetProducts()
        {
            ServerResult<StoreProduct[]> response = await _inAppPurchaseClient.GetProducts(_deviceInfo.Store);
            if (!response.IsSuccessful)
            {
                // On a failed server call the error is logged and null is returned, so callers
                // must handle null as well as an empty array.
                _logger.Error($"In-app purchase: Failed to get products with error: {response.ErrorMessage}");
                return null;
            }

            // Only the ids are taken from the server; product details come from the billing
            // service.
            string[] productIds = response.Payload.Safe().Select(p => p.ProductId).ToArray();
            return await _inAppBillingService.GetProductsInfo(productIds);
        }

        public async Task<PurchaseResult> PurchaseItem(string productId)
        {
            return await _inAppBillingService.Purchase(productId);
        }

        public async Task<bool> SetPurchaseReceipt(string receipt)
        {
            ServerResult response = await _inAppPurchaseClient.SetPurchaseReceipt(receipt, _deviceInfo.Store);
            if (!response.IsSuccessful)
            {
                // A failure is logged and reported as false; true means the server call succeeded.
                _logger.Error($"In-app purchase: Failed to send receipt to LannoDor: {response.ErrorMessage}");
                return false;
            }

            return true;
        }
    }
}
