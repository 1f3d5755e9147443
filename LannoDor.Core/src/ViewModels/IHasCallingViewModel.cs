/*
 * Exposes a settable calling view model, constrained to MvvmCross view models.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels
{
    public interface IHasCallingViewModel<TViewModel> where TViewModel : IMvxViewModel
    {
        TViewModel CallingViewModel { get; set; }
    }
}
