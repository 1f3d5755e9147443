/*
 * Plain data for one purchasable product: its id, name, description and ready-to-show price text.
 */
namespace LannoDor.Core.Services.Entities
{
    public class InAppPurchaseProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
    }
}
