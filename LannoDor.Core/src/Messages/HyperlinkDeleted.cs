/*
 * Messenger message carrying the annotation view model of a deleted hyperlink; the property is
 * publicly settable, so any holder can replace it.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Messages
{
    public class HyperlinkDeleted : MvxMessage
    {
        public AnnotationViewModel DeletedHyperlink { get; set; }

        public HyperlinkDeleted(object sender, AnnotationViewModel deletedHyperlink) : base(sender)
        {
            DeletedHyperlink = deletedHyperlink;
        }
    }
}
