/*
 * In-app purchase contract that fetches product info for several ids at once and purchases one
 * product by id.
 */
using System.Threading.Tasks;
using LannoDor.Core.Enums;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IInAppBillingService
    {
        Task<InAppPurchaseProduct[]> GetProductsInfo(string[] productIds);

        Task<PurchaseResult> Purchase(string productId);
    }
}
