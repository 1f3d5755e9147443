/*
 * Holds sections under a group type that only the protected constructor sets, plus a settable flag
 * for showing an icon.
 */
namespace LannoDor.Core.ViewModels
{
    using MvvmCross.ViewModels;

    public class BaseGroupViewModel<TGroup, TSection> : MvxNotifyPropertyChanged
    {
        public TGroup Type { get; }

        public TSection Sections { get; set; }

        public bool HasIcon { get; set; }

        protected BaseGroupViewModel(TGroup type)
        {
            Type = type;
        }
    }
}
