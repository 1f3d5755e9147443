/*
 * Presentation hint to close modal children; IsAnimated is false unless set.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class CloseModalChildrenPresentationHint : MvxPresentationHint
{
    public bool IsAnimated { get; set; }
}
