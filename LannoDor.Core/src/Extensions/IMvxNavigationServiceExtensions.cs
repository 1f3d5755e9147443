using MvvmCross.Navigation;
using LannoDor.Core.ViewModels.Preferences;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Extensions
{
    public static class IMvxNavigationServiceExtensions
    {
        /// <summary>
        /// Checks the used payment and continues to the next step of the delete account flow.
        /// </summary>
        /// <param name="navService">Nav service.</param>
        /// <param name="isOwner">Whether the user owns the account.</param>
        /// <param name="usedPayment">The used payment provider.</param>
        /// <param name="showTransferDisclaimer">Whether to show the ownership transfer step first.</param>
        public static void GoToNextDeleteAccountStep(this IMvxNavigationService navService, bool isOwner, UsedPayment usedPayment, bool showTransferDisclaimer = false)
        {
            // Non-owners skip payment handling and go straight to deletion with false.
            if (!isOwner)
            {
                navService.Navigate<DeleteAccountViewModel, bool>(isOwner);
                return;
            }

            switch (usedPayment)
            {
                // Only Stripe owners can be offered the ownership transfer step before cancelling.
                case UsedPayment.Stripe:
                    if (showTransferDisclaimer)
                    {
                        navService.Navigate<TransferOwnerViewModel>();
                    }
                    else
                    {
                        navService.Navigate<CancelLannoDorViewModel>();
                    }
                    return;

                case UsedPayment.AppleStore:
                    navService.Navigate<CancelAppleSubViewModel>();
                    return;
            }

            // Any other payment channel falls through to direct deletion with true.
            navService.Navigate<DeleteAccountViewModel, bool>(isOwner);
        }
    }
}
