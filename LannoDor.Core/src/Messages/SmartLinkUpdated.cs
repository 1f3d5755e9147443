/*
 * Messenger message carrying an updated ParsedHyperlink and a ShowCreatedToast flag that defaults
 * to false when the publisher omits it; both stay settable.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Entities;

namespace LannoDor.Core.Messages
{
    public class SmartLinkUpdated : MvxMessage
    {
        public ParsedHyperlink UpdatedHyperlink { get; set; }
        public bool ShowCreatedToast { get; set; }

        public SmartLinkUpdated(object sender, ParsedHyperlink updatedHyperlink, bool showCreatedToast = false) : base(sender)
        {
            UpdatedHyperlink = updatedHyperlink;
            ShowCreatedToast = showCreatedToast;
        }
    }
}
