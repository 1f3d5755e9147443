/*
 * Shows one in-app purchase product as a list item, taking its id, name, description and localized
 * price when it is built.
 */
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;

namespace ViewModels
{
    public class SubscriptionViewModel: ItemViewModel
    {
        private string _name;
        private string _description;
        private string _localizedPrice;

        /// <summary>
        /// ProductId is fixed at construction, while the other three values can be set later and
        /// raise change notifications through SetProperty.
        /// </summary>
        public string ProductId { get; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string LocalizedPrice
        {
            get => _localizedPrice;
            set => SetProperty(ref _localizedPrice, value);
        }

        public SubscriptionViewModel(InAppPurchaseProduct product)
        {
            // product must not be null; its values are read only once here, so later changes to
            // the product do not show up in this item.
            ProductId = product.ProductId;
            Name = product.Name;
            Description = product.Description;
            LocalizedPrice = product.LocalizedPrice;
        }
    }
}
