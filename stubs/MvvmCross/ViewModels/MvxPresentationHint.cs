// Replaces MvvmCross for this project: the base of the hints that ask the presenter to change
// what is shown (close a context, pop views, show a popover, ...).
namespace MvvmCross.ViewModels
{
    public abstract class MvxPresentationHint
    {
    }
}
