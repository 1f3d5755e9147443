/*
 * Reads the navigation stack: its view models as BaseViewModel, the top-most view, and the master
 * controller's top view.
 */
using MvvmCross.Views;
using LannoDor.Core.ViewModels;
using System.Collections.Generic;

namespace LannoDor.Core.Services
{
    public interface INavigationStackService
    {
        IEnumerable<BaseViewModel> GetNavigationStackViewModels();

        IMvxView GetTopMostView();

        IMvxView GetMasterControllerTopView();
    }
}
