/*
 * Holds the display state for one calendar day: the day itself, project start and end markers, a
 * highlight flag, one flag per report status, and the report count. Derived properties
 * (IsProjectStartEnd, HasReports, DailyReportsLocalized, IsCountVisible) have no fields of their
 * own. The setters they depend on raise change notifications for them, so bound views refresh.
 * ClearReportData puts the count and status flags back to their empty state so the item can be
 * reused.
 */
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.DailyReports
{
    public class CalendarItemViewModel : SelectableItemViewModel
    {
        #region Properties
        private Day _day;
        public Day Day
        {
            get => _day;
            set => SetProperty(ref _day, value);
        }

        private bool _isProjectStart;
        public bool IsProjectStart
        {
            get => _isProjectStart;
            set
            {
                // SetProperty returns true only when the value actually changed, so the combined
                // IsProjectStartEnd notification is raised only on a real change.
                if (SetProperty(ref _isProjectStart, value))
                {
                    RaisePropertyChanged(() => IsProjectStartEnd);
                }
            }
        }

        private bool _isProjectEnd;
        public bool IsProjectEnd
        {
            get => _isProjectEnd;
            set
            {
                if (SetProperty(ref _isProjectEnd, value))
                {
                    RaisePropertyChanged(() => IsProjectStartEnd);
                }
            }
        }

        private bool _isHighlighted;
        public bool IsHighlighted
        {
            get => _isHighlighted;
            set => SetProperty(ref _isHighlighted, value);
        }
        /// <summary>
        /// True when the day is either boundary; for example, start true and end false gives true.
        /// </summary>
        public bool IsProjectStartEnd => _isProjectStart || _isProjectEnd;

        private bool _hasInProgress;
        public bool HasInProgress
        {
            get => _hasInProgress;
            set => SetProperty(ref _hasInProgress, value);
        }

        private bool _hasInReview;
        public bool HasInReview
        {
            get => _hasInReview;
            set => SetProperty(ref _hasInReview, value);
        }

        private bool _hasApproved;
        public bool HasApproved
        {
            get => _hasApproved;
            set => SetProperty(ref _hasApproved, value);
        }
        
        private bool _hasCompleted;
        public bool HasCompleted
        {
            get => _hasCompleted;
            set => SetProperty(ref _hasCompleted, value);
        }
        
        private bool _hasRejected;
        public bool HasRejected
        {
            get => _hasRejected;
            set => SetProperty(ref _hasRejected, value);
        }
        
        public bool HasReports => ReportsCount > 0;

        /// <summary>
        /// Reads the backing field, so it always matches the current count, and it is re-announced
        /// from the ReportsCount setter.
        /// </summary>
        public string DailyReportsLocalized => LocalizePlural("daily_reports_count_suffix_text", _reportsCount);
        
        private int _reportsCount;
        public int ReportsCount
        {
            get => _reportsCount;
            set
            {
                // All three values below derive from the count (or sit beside it), so each is
                // re-raised whenever the count changes; setting the same count again raises
                // nothing.
                if (SetProperty(ref _reportsCount, value))
                {
                    RaisePropertyChanged(() => IsCountVisible);
                    RaisePropertyChanged(() => HasReports);
                    RaisePropertyChanged(() => DailyReportsLocalized);
                }
            }
        }
        
        /// <summary>
        /// Mirrors the Enabled state, but it is only re-announced when ReportsCount changes.
        /// </summary>
        public bool IsCountVisible => Enabled;
        
        #endregion
        
        #region Lifecycle
        public CalendarItemViewModel()
        {
        }
        
        public void ClearReportData()
        {
            ReportsCount = 0;
            // Chained assignment passes false to every setter, and each setter notifies only if
            // its flag was true.
            HasInProgress = HasInReview = HasRejected = HasApproved = HasCompleted = false;
        }
        #endregion
    }
}
