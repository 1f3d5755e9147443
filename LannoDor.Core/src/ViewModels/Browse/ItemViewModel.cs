/*
 * Abstract base for item view models. It resolves shared services from the MvvmCross IoC container
 * and offers helpers for localized text and for navigation. Navigation either goes straight
 * through the navigation service or is sent as presentation hints for popovers and modals.
 * Subclasses set up their commands by overriding InitCommands, which the base constructor calls.
 */
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.PresentationHints;
using MvvmCross;

namespace LannoDor.Core.ViewModels.Browse
{
    public abstract class ItemViewModel : MvxViewModel
    {
        private IMvxNavigationService _navigationService;
        private string _searchContext;

        /// <summary>
        /// These initializers resolve the services as each instance is constructed, so the services
        /// must be registered in the container before any item view model is created.
        /// </summary>
        protected readonly ICommandFactory CommandFactory = Mvx.IoCProvider.Resolve<ICommandFactory>();
        public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
        /// <summary>
        /// The "as" cast yields null when the registered text provider is not an
        /// MvxResxTextProvider; CurrentLanguage then returns null instead of throwing.
        /// </summary>
        protected MvxResxTextProvider TextProvider { get; } = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
        protected string CurrentLanguage => TextProvider?.CurrentLanguage.TwoLetterISOLanguageName;
        /// <summary>
        /// The navigation service is resolved on first use and cached in _navigationService.
        /// </summary>
        protected IMvxNavigationService NavigationService => _navigationService ?? (_navigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>());

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { SetProperty(ref _enabled, value); }
        }

        public string SearchContext
        {
            get { return _searchContext; }
            set { SetProperty(ref _searchContext, value); }
        }

        protected ItemViewModel()
        {
            // Calling this virtual method here runs the override before the derived constructor's
            // body, so fields assigned in that body are not yet set inside InitCommands.
            InitCommands();
        }

        protected virtual void InitCommands()
        {
        }

        protected string Localize(string key)
        {
            return TextSource.GetText(key);
        }

        protected string LocalizePlural(string key, int count)
        {
            return TextSource.GetPluralText(key, count);
        }

        protected void ShowViewModel<TViewModel>() where TViewModel : BaseViewModel
        {
            NavigationService.Navigate<TViewModel>();
        }

        protected void ShowViewModel<TViewModel, TParameter>(TParameter parameter) where TViewModel : IMvxViewModel<TParameter>
        {
            NavigationService.Navigate<TViewModel, TParameter>(parameter);
        }

        /// <summary>
        /// Parameters given as an anonymous object are flattened into a property dictionary. They
        /// are then sent inside a popover hint with this view model as the origin, instead of
        /// through Navigate.
        /// </summary>
        protected void ShowPopoverViewModel<TViewModel>(object originatingView = null, object parameterValuesObject = null, string context = null, bool allowMultipleOnPhone = false) where TViewModel : BaseViewModel
        {
            var parameterValues = parameterValuesObject.ToSimplePropertyDictionary();
            NavigationService.ChangePresentation(new ShowPopoverViewModelHint<TViewModel>(context, originatingView, this, parameterValues, null, null, allowMultipleOnPhone));
        }

        protected void ShowModalViewModel<TViewModel>(bool isEntryPoint = true, System.Type viewModelToClearUpTo = null, object parameterValuesObject = null) where TViewModel : BaseViewModel
        {
            var parameterValues = parameterValuesObject.ToSimplePropertyDictionary();
            // isEntryPoint goes both into the hint and into the parameters as text, so true is
            // stored as "True".
            parameterValues.Add("isEntryPoint", isEntryPoint.ToString());
            NavigationService.ChangePresentation(
                new ShowModalViewModelHint<TViewModel>(isEntryPoint, viewModelToClearUpTo, parameterValues));
        }
    }
}
