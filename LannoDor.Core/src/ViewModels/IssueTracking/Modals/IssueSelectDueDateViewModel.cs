/*
 * Edits the current issue's due date in the project's time zone. StartAsync seeds SelectedDate
 * from the stored date, or from now plus a default span when there is none. OkCommand converts the
 * date back, rejects dates before now rounded up to five minutes, and saves through the service,
 * while ClearCommand removes the date.
 */
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueSelectDueDateViewModel : BaseIssueTrackingViewModel
    {
        private DateTime _selectedDate;

        public override async Task StartAsync()
        {
            await base.StartAsync();

            var dueDate = IssueTrackingService.CurrentIssue.DueDate ?? DateTimeOffset.Now.Add(Settings.Constants.IssueTracking.DefaultDueDateTimeSpan);
            // The picker works in the project's local wall-clock time, so the stored value is
            // converted before display.
            SelectedDate = dueDate.ToTimezone(IssueTrackingService.CurrentIssue.Project.Timezone).LocalDateTime;
        }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set => SetProperty(ref _selectedDate, value);
        }

        public IMvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxAsyncCommand(async () =>
        {
            var newDate = SelectedDate.FromTimezone(IssueTrackingService.CurrentIssue.Project.Timezone);
            var date = new DateTimeOffset(newDate);
            // An unchanged date closes without a service call.
            if (IssueTrackingService.CurrentIssue.DueDate == date)
            {
                await NavigationService.Close(this);
                return;
            }

            var minuteToRound = TimeSpan.FromMinutes(5);
            // Rounds the current time up to the next five-minute mark by integer ceiling on ticks:
            // 10:02 becomes 10:05, while exactly 10:05 stays 10:05. A date before that shows an
            // error and keeps the modal open.
            var roundedDate = new DateTime(((DateTime.Now.Ticks + minuteToRound.Ticks - 1) / minuteToRound.Ticks) * minuteToRound.Ticks);
            if (date < roundedDate)
            {
                await AsyncAlert.ShowSystem(Localize("error"), Localize("issues_duedate_error"), Localize("ok"));
                return;
            }

            var oldValue = IssueTrackingService.CurrentIssue.DueDate;
            var success = false;
            using (Progress(true))
            {
                success = await IssueTrackingService.UpdateCurrentIssue(nameof(IssueTrackingService.CurrentIssue.DueDate), date, oldValue);
            }
            // Closes only on success, like ClearCommand.
            if (success)
            {
                await NavigationService.Close(this);
            }
        }));

        private IMvxCommand _okCommand;

        public IMvxCommand ClearCommand => _clearCommand ?? (_clearCommand = new MvxAsyncCommand(async () =>
        {
            var oldValue = IssueTrackingService.CurrentIssue.DueDate;
            var success = false;
            using (Progress(true))
            {
                success = await IssueTrackingService.UpdateCurrentIssue(nameof(IssueTrackingService.CurrentIssue.DueDate), null, oldValue);
            }
            if (success)
            {
                await NavigationService.Close(this);
            }
        }));

        private IMvxCommand _clearCommand;
    }
}
