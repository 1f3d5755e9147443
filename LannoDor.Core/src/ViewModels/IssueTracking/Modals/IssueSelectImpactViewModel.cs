/*
 * Lets the user edit either the cost impact or the schedule impact of the current issue, with the
 * mode picked by the bool passed to Prepare. The constructor seeds both values from
 * IssueTrackingService.CurrentIssue, and Prepare then sets the mode and the localized title.
 * OkCommand compares the edited value against the current issue and calls UpdateCurrentIssue only
 * when it differs, showing progress meanwhile. The modal closes when the update succeeds or
 * nothing changed; otherwise it stays open.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using System;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueSelectImpactViewModel : BaseIssueTrackingViewModel, IMvxViewModel<bool>
{
    private string _title;
    private bool _isCostImpact;
    public decimal? _costImpact;
    public int? _scheduleImpact;
    private IMvxCommand _okCommand;
    private readonly IAsyncAlert _asyncAlert;

    public IssueSelectImpactViewModel(IAsyncAlert asyncAlert)
    {
        _asyncAlert = asyncAlert;

        //Init Values
        CostImpact = IssueTrackingService.CurrentIssue.CostImpact;
        // TimeSpan.Days keeps only the whole-day component, so an impact of 2 days 12 hours is
        // edited as 2.
        ScheduleImpact = IssueTrackingService.CurrentIssue.ScheduleImpact?.Days;
    }

    public void Prepare(bool parameter)
    {
        IsCostImpact = parameter;
        // Only the title and mode change here; the values were already loaded in the constructor.
        Title = IsCostImpact ? Localize("issues_title_costimpact") : Localize("issues_title_schedule");
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool IsCostImpact
    {
        get => _isCostImpact;
        set
        {
            // IsScheduleImpact is derived from this flag, so bindings on it must be notified too.
            if (SetProperty(ref _isCostImpact, value))
                RaisePropertyChanged(nameof(IsScheduleImpact));
        }
    }

    public decimal? CostImpact
    {
        get => _costImpact;
        set
        {
            if (!value.HasValue)
            {
                // A null value clears the impact and skips truncation.
                if (SetProperty(ref _costImpact, value)) RaisePropertyChanged(() => CostImpactDisplay);
                return;
            }

            // Cuts to two decimal places toward zero without rounding: 12.349 becomes 1234.9, then
            // 1234, then 12.34, and -1.239 becomes -1.23.
            var val = Math.Truncate(value.Value * 100) / 100;
            if (SetProperty(ref _costImpact, val))
                RaisePropertyChanged(() => CostImpactDisplay);
        }
    }

    public decimal? CostImpactDisplay => _costImpact;

    public bool IsScheduleImpact => !IsCostImpact;

    public int? ScheduleImpact
    {
        get => _scheduleImpact;
        set => SetProperty(ref _scheduleImpact, value);
    }

    public IMvxCommand OkCommand => _okCommand ??= new MvxAsyncCommand(async () =>
    {
        var success = true;

        //if cost impact
        if (IsCostImpact)
        {
            //If value has changed
            if (IssueTrackingService.CurrentIssue.CostImpact != CostImpact)
            {
                var oldValue = IssueTrackingService.CurrentIssue.CostImpact;

                using (Progress(true))
                {
                    success = await IssueTrackingService.UpdateCurrentIssue(nameof(Issue.CostImpact), CostImpact, oldValue);
                }
            }
        }
        else
        {
            //try to cast
            try
            {
                // Converting a day count outside TimeSpan's range throws, and the catch below
                // turns that into an alert. The catch also covers failures thrown by the update
                // call.
                TimeSpan? newScheduleImpact = ScheduleImpact.HasValue ? TimeSpan.FromDays(ScheduleImpact.Value) : null;

                //if value has changed
                if (IssueTrackingService.CurrentIssue.ScheduleImpact != newScheduleImpact)
                {
                    var oldValue = IssueTrackingService.CurrentIssue.ScheduleImpact;

                    using (Progress(true))
                    {
                        success = await IssueTrackingService.UpdateCurrentIssue(nameof(Issue.ScheduleImpact), newScheduleImpact, oldValue);
                    }
                }
            }
            catch
            {
                // Shows the invalid-value alert and keeps the modal open by clearing success.
                await _asyncAlert.ShowSystem(Localize("invalid_value_title"), Localize("invalid_value_message"), Localize("ok"));

                success = false;
            }
        }

        //update and close only if success
        if (success)
        {
            //all good - close
            await NavigationService.Close(this);
        }
    });
}
