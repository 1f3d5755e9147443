/*
 * Messenger message carrying a deleted ParsedHyperlink and a ShowToast flag that defaults to true
 * when the publisher omits it; both stay settable.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Entities;

namespace LannoDor.Core.Messages
{
    public class SmartLinkDeleted : MvxMessage
    {
        public ParsedHyperlink DeletedHyperlink { get; set; }
        public bool ShowToast { get; set; }

        public SmartLinkDeleted(object sender, ParsedHyperlink deletedHyperlink, bool showToast = true) : base(sender)
        {
            DeletedHyperlink = deletedHyperlink;
            ShowToast = showToast;
        }
    }
}
