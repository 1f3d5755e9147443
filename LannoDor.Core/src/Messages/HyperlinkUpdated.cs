/*
 * Messenger message carrying the annotation view model of an updated hyperlink; the property is
 * publicly settable, so any holder can replace it.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Messages
{
    public class HyperlinkUpdated : MvxMessage
    {
        public AnnotationViewModel UpdatedHyperlink { get; set; }

        public HyperlinkUpdated(object sender, AnnotationViewModel updatedHyperlink) : base(sender)
        {
            UpdatedHyperlink = updatedHyperlink;
        }
    }
}
