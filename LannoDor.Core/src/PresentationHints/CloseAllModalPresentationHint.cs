/*
 * Presentation hint to close all modals; animated unless IsAnimated is set to false.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class CloseAllModalPresentationHint : MvxPresentationHint
{
    public bool IsAnimated { get; set; } = true;
}
