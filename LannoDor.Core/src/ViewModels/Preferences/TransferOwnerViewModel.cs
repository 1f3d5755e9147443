/*
 * A step before account deletion that always allows continuing and points its how-to link at a
 * localized URL.
 */
using LannoDor.Core.PlatformIntegrations;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class TransferOwnerViewModel : BaseBeforeDeleteAccountViewModel
    {
        public override bool CanContinue => true;

        public TransferOwnerViewModel(ISessionManager sessionManager) : base(sessionManager)
        {
            HowToCancelUrl = Localize("transfer_owner_howto_url");
        }

        public sealed override string HowToCancelUrl { get; protected set; }

        /// <summary>
        /// When offline, shows the connection-required message and stops. When online, refreshes
        /// the deletion status before handing over to the base Continue.
        /// </summary>
        protected override async Task Continue()
        {
            if (!IsConnected)
            {
                await ShowConnectionRequiredMessage(Localize("connectivity_errror_message_delete_account"));
                return;
            }

            await RefreshDeletionStatus();
            await base.Continue();
        }
    }
}
