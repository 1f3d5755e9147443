using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels
{
    /// <summary>
    /// A view model that expects a parameter to be sent for initialization.
    /// This is important for Android since the view models get destroyed from time to time.
    /// </summary>
    public abstract class BaseViewModel<TParameter> : BaseViewModel, IMvxViewModel<TParameter>
    {
        /// <summary>
        /// Does nothing by default; override it to read the navigation parameter before Initialize
        /// runs.
        /// </summary>
        public virtual void Prepare(TParameter parameter) { }

        protected BaseViewModel() : base() { }
    }
}
