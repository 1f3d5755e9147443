/*
 * Presentation hint without data; its type alone asks the secondary window to close.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class CloseSecondaryWindowPresentationHint : MvxPresentationHint
{
}
