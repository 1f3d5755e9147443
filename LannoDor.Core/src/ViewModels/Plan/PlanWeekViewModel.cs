using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.Plan
{
    /// <summary>
    /// One Monday-anchored week of the plan timeline, mirroring the daily-report week card: a
    /// relative kicker (This week, 3 weeks ago), the week's date range, and its tasks.
    /// </summary>
    public class PlanWeekViewModel : MvxNotifyPropertyChanged
    {
        public DateTime WeekStart { get; }

        public string Kicker { get; }

        public string RangeText { get; }

        public bool IsCurrentWeek { get; }

        public IReadOnlyList<PlanTaskViewModel> Tasks { get; }

        /// <summary>
        /// Drives the no-tasks text when a week is empty.
        /// </summary>
        public bool HasTasks => Tasks.Count > 0;

        public string NoTasksText { get; }

        public PlanWeekViewModel(
            DateTime weekStart,
            string kicker,
            string rangeText,
            bool isCurrentWeek,
            IReadOnlyList<PlanTaskViewModel> tasks,
            string noTasksText)
        {
            WeekStart = weekStart;
            Kicker = kicker;
            RangeText = rangeText;
            IsCurrentWeek = isCurrentWeek;
            Tasks = tasks;
            NoTasksText = noTasksText;
        }
    }
}
