// Stands for the platform's IInAppBillingService (the app store): it knows no product and every
// purchase fails, so nothing is ever paid. Only a test's own call to AnswerPurchasesWith changes
// the answer.
using LannoDor.Core.Enums;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Platform;

public class InAppBillingService : IInAppBillingService
{
    private PurchaseResult _purchaseResult = PurchaseResult.Error;

    public List<string> PurchasesAsked { get; } = new();

    public void AnswerPurchasesWith(PurchaseResult result) => _purchaseResult = result;

    public Task<InAppPurchaseProduct[]> GetProductsInfo(string[] productIds) => Task.FromResult(Array.Empty<InAppPurchaseProduct>());

    public Task<PurchaseResult> Purchase(string productId)
    {
        lock (PurchasesAsked) PurchasesAsked.Add(productId);
        return Task.FromResult(_purchaseResult);
    }
}
