/*
 * Pre-deletion step whose how-to-cancel link comes from the localized cancel_apple_sub_howto_url
 * string. Continue is allowed only when the last fetched payment is UsedPayment.Apple.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class CancelAppleSubViewModel
        : BaseBeforeDeleteAccountViewModel
    {
        public CancelAppleSubViewModel(ISessionManager sessionManager)
            : base(sessionManager)
        {
            HowToCancelUrl = Localize("cancel_apple_sub_howto_url");
        }

        public override bool CanContinue => _usedPayment == UsedPayment.Apple;

        public sealed override string HowToCancelUrl { get; protected set; }
    }
}
