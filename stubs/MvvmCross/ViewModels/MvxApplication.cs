// Replaces MvvmCross for this project: the app object the host creates; Initialize registers the
// services and names the app start.
namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();

        IMvxViewModelLocator FindViewModelLocator(MvxViewModelRequest request);
    }

    public abstract class MvxApplication : IMvxApplication
    {
        private IMvxViewModelLocator _defaultLocator;

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// The locator that navigation builds view models with; created once, by
        /// CreateDefaultViewModelLocator.
        /// </summary>
        public IMvxViewModelLocator FindViewModelLocator(MvxViewModelRequest request)
        {
            return _defaultLocator ??= CreateDefaultViewModelLocator();
        }

        protected virtual IMvxViewModelLocator CreateDefaultViewModelLocator()
        {
            return new MvxDefaultViewModelLocator();
        }

        /// <summary>
        /// Registers the app start, built through the container on first resolve.
        /// </summary>
        protected void RegisterCustomAppStart<TMvxAppStart>()
            where TMvxAppStart : class, IMvxAppStart
        {
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxAppStart, TMvxAppStart>();
        }

    }
}
