/*
 * Backs a date-picker dialog for a daily report. Prepare sets the selectable range and the first
 * selected date from a ReportDateModel. The result goes back through the messenger as a
 * DateUpdateMessage, not as a navigation result. OK publishes the chosen date and closes, while
 * the Close override publishes DateTime.MinValue instead of a date.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.ViewModels.DailyReports.Modals
{
    public class DailyReportSelectDateViewModel : BaseViewModel, IMvxViewModel<ReportDateModel>
    {
        private DateTime _selectedDate;
        private DateTimeOffset _minimumDate;
        private DateTimeOffset _maximumDate;

        private IMvxCommand _okCommand;

        public void Prepare(ReportDateModel reportDateModel)
        {
            // A missing start or end leaves that side open by using the extreme DateTimeOffset
            // value.
            MinimumDate = reportDateModel.StartDate ?? DateTimeOffset.MinValue;
            MaximumDate = reportDateModel.EndDate ?? DateTimeOffset.MaxValue;
            // Taking .Date drops the time of day, so the picker starts at midnight of the report
            // day.
            SelectedDate = reportDateModel.ReportDate.Date;
        }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        public DateTimeOffset MinimumDate
        {
            get => _minimumDate;
            private set => SetProperty(ref _minimumDate, value);
        }

        public DateTimeOffset MaximumDate
        {
            get => _maximumDate;
            private set => SetProperty(ref _maximumDate, value);
        }

        /// <summary>
        /// Built on first read and reused after that.
        /// </summary>
        public IMvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxAsyncCommand(async () =>
        {
            _messenger.Publish(new DateUpdateMessage(this, SelectedDate));
            await NavigationService.Close(this);
        }));

        public override void Close(string context = null)
        {

            // DateTime.MinValue is sent in place of a chosen date.
            _messenger.Publish(new DateUpdateMessage(this, DateTime.MinValue));
            base.Close(context);
        }
    }
}
