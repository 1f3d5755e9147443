/*
 * Shows the monthly in-app subscription offer and lets the user buy it, closing with a bool that
 * reports whether the purchase succeeded. Each time the view appears, it checks connectivity,
 * loads the products and takes the first one as the monthly plan. IsLoading and
 * MonthlySubscription together decide whether the empty message or the purchase layout is shown.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using ViewModels;

namespace LannoDor.Core.ViewModels
{
    public class SubscriptionsViewModel : BaseViewModel<bool, bool>
    {
        private readonly InAppPurchaseService _inAppPurchaseService;
        
        /// <summary>
        /// Starts true so the empty message stays hidden until the first load finishes.
        /// </summary>
        private bool _isLoading = true;

        private SubscriptionViewModel _monthlySubscription;
        public SubscriptionViewModel MonthlySubscription
        {
            get => _monthlySubscription;
            set
            {
                if (SetProperty(ref _monthlySubscription, value))
                {
                    // Both derived flags depend on this value, so their change notices are raised
                    // by hand, and only when the value actually changed.
                    RaisePropertyChanged(() => ShowEmptyMessage);
                    RaisePropertyChanged(() => ShowPurchaseLayout);
                }
            }
        }

        public ICommand PurchaseCommand { get; private set; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (SetProperty(ref _isLoading, value))
                {
                    RaisePropertyChanged(() => ShowEmptyMessage);
                }
            }
        }
        
        /// <summary>
        /// Example: after a load that finds no products, IsLoading is false and MonthlySubscription
        /// is null, so the empty message shows. While loading, it stays hidden.
        /// </summary>
        public bool ShowEmptyMessage => !IsLoading && MonthlySubscription == null;
        public bool ShowPurchaseLayout => MonthlySubscription != null;

        /// <summary>
        /// A new command is created on each read. Purchase executes it with true on success.
        /// </summary>
        public override ICommand CloseCommand => new MvxCommand<bool>(upgradeSuccessful => Close(upgradeSuccessful));

        public SubscriptionsViewModel(InAppPurchaseService inAppPurchaseService)
        {
            _inAppPurchaseService = inAppPurchaseService;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            PurchaseCommand = CommandFactory.CreateAsyncCommand(Purchase);
        }
        
        /// <summary>
        /// The finally block resets IsLoading on every exit, including the early return when
        /// offline.
        /// </summary>
        public override async void ViewAppearing()
        {
            base.ViewAppearing();

            try
            {
                IsLoading = true;
                
                if (!IsConnected)
                {
                    await AsyncAlert.ShowSystem(Localize("connectivity_error_title"),
                        Localize("connectivity_errror_message_subscriptions"), Localize("ok"));
                    return;
                }
            
                using (Progress(false))
                {
                    var products = await _inAppPurchaseService.GetProducts().SafeOrDefault();

                    // Only the first product is used. A null or empty result leaves
                    // MonthlySubscription unchanged, so a subscription from an earlier appearance
                    // stays.
                    var monthlyProduct = products?.FirstOrDefault();

                    if (monthlyProduct != null)
                    {
                        MonthlySubscription = new SubscriptionViewModel(monthlyProduct);
                    }
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        private async Task Purchase()
        {
            using (Progress(false))
            {
                // Requires MonthlySubscription to be non-null, which is also the condition for
                // showing the purchase layout.
                var result = await _inAppPurchaseService.PurchaseItem(MonthlySubscription.ProductId);

                // Results other than Success and Error do nothing and leave the page open.
                switch (result)
                {
                    case PurchaseResult.Success:
                        CloseCommand.Execute(true);
                        break;
                    case PurchaseResult.Error:
                        await AsyncAlert.ShowSystem(Localize("error"), Localize("generic_error_message"),
                            Localize("ok"));
                        break;
                }
            }
        }
    }
}
