/*
 * Presentation hint without data; its type alone asks to close all contexts.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class MvxCloseAllContextPresentationHint : MvxPresentationHint
{
    public MvxCloseAllContextPresentationHint()
    {
    }
}
