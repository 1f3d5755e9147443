/*
 * Pre-deletion step whose how-to-cancel link comes from the localized
 * cancel_lannodor_sub_howto_url string. Refreshing, validation and navigation come from
 * BaseBeforeDeleteAccountViewModel.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class CancelLannoDorViewModel
        : BaseBeforeDeleteAccountViewModel
    {
        public CancelLannoDorViewModel(ISessionManager sessionManager)
            : base(sessionManager)
        {
            HowToCancelUrl = Localize("cancel_lannodor_sub_howto_url");
        }

        public override bool CanContinue => _usedPayment == UsedPayment.Apple;

        /// <summary>
        /// Sealed, so assigning it in the constructor cannot run a further subclass's override.
        /// </summary>
        public sealed override string HowToCancelUrl { get; protected set; }
    }
}
