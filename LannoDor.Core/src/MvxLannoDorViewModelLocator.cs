/*
 * Builds view models with one of two argument styles. A non-empty parameter bundle is wrapped in a
 * LegacyNavigationModel and passed to the model-taking Load overload; an empty bundle falls
 * through to the default loader.
 */
using MvvmCross.Navigation.EventArguments;
using Models.Navigation;
using MvvmCross;
using MvvmCross.ViewModels;
using System.Linq;

namespace LannoDor.Core;

public class MvxLannoDorViewModelLocator : MvxDefaultViewModelLocator
{
    public override IMvxViewModel Load(Type viewModelType, IMvxBundle parameterValues, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs)
    {
        // A single entry in the bundle's data is enough to choose the legacy path.
        if (parameterValues.Data.Any())
        {
            // This is legacy navigation passing
            var navigationModel = new LegacyNavigationModel(parameterValues.Data);
            return Load(viewModelType, navigationModel, parameterValues, savedState, navigationArgs);
        }
        else // navigating from code default passing
        {
            return base.Load(viewModelType, parameterValues, savedState, navigationArgs);
        }
    }
}
