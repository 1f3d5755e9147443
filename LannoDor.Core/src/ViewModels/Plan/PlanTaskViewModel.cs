using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.Plan
{
    /// <summary>
    /// A single piece of work shown as a plan card. IsContinued flags a task
    /// that is already in progress, so its range reads as continued rather than starting.
    /// </summary>
    public class PlanTaskViewModel : MvxNotifyPropertyChanged
    {
        public string Name { get; }

        public string RangeText { get; }

        public string GroupPath { get; }

        public string Crews { get; }

        public bool IsContinued { get; }

        public bool IsMilestone { get; }

        /// <summary>
        /// Exactly one of IsTask and IsMilestone is true, so views can bind to either.
        /// </summary>
        public bool IsTask => !IsMilestone;

        /// <summary>
        /// Null and empty are treated the same, so a blank path hides the label.
        /// </summary>
        public bool HasGroupPath => !string.IsNullOrEmpty(GroupPath);

        public bool HasCrews => !string.IsNullOrEmpty(Crews);

        /// <summary>
        /// isMilestone defaults to false so ordinary tasks need not pass it.
        /// </summary>
        public PlanTaskViewModel(
            string name,
            string rangeText,
            string groupPath,
            string crews,
            bool isContinued,
            bool isMilestone = false)
        {
            Name = name;
            RangeText = rangeText;
            GroupPath = groupPath;
            Crews = crews;
            IsContinued = isContinued;
            IsMilestone = isMilestone;
        }
    }
}
