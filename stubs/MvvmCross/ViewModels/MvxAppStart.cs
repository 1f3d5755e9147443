// Replaces MvvmCross for this project: what the host starts once the app is initialized.
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels
{
    public interface IMvxAppStart
    {
        bool IsStarted { get; }

        void Start(object hint = null);

        Task StartAsync(object hint = null);
    }

    public abstract class MvxAppStart : IMvxAppStart
    {
        private int _startHasCommenced;

        protected MvxAppStart(IMvxApplication application, IMvxNavigationService navigationService)
        {
            Application = application;
            NavigationService = navigationService;
        }

        protected IMvxApplication Application { get; }

        protected IMvxNavigationService NavigationService { get; }

        public bool IsStarted => Volatile.Read(ref _startHasCommenced) == 1;

        /// <summary>
        /// Blocks until StartAsync has finished.
        /// </summary>
        public void Start(object hint = null)
        {
            StartAsync(hint).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs ApplicationStartup, then NavigateToFirstViewModel with the hint that startup
        /// returned (or the given one); a second call does nothing.
        /// </summary>
        public async Task StartAsync(object hint = null)
        {
            if (Interlocked.CompareExchange(ref _startHasCommenced, 1, 0) == 1)
                return;

            var applicationHint = await ApplicationStartup(hint);
            if (applicationHint != null)
                hint = applicationHint;

            await NavigateToFirstViewModel(hint);
        }

        protected virtual Task<object> ApplicationStartup(object hint = null)
        {
            return Task.FromResult(hint);
        }

        protected abstract Task NavigateToFirstViewModel(object hint = null);
    }
}
