/*
 * Holds one week's daily reports under a title and tracks whether the group is shown collapsed.
 * IsExpanded is only the inverse of IsCollapsed, so the two always agree for bindings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports;

public class DailyReportWeekGroupViewModel : MvxNotifyPropertyChanged
{
	private bool _isCollapsed;

	public DateTime WeekStart { get; }
	/// <summary>
	/// The last day of an inclusive seven-day span, six days after WeekStart.
	/// </summary>
	public DateTime WeekEnd => WeekStart.AddDays(6);

	public string Title { get; }

	public ObservableList<DailyReportViewModel> DailyReports { get; }
	public int Count => DailyReports.Count;

	public bool IsCollapsed
	{
		get => _isCollapsed;
		set
		{
			// IsExpanded has no field of its own, so its change is raised only when SetProperty
			// reports a real change of the collapsed flag.
			if (SetProperty(ref _isCollapsed, value))
				RaisePropertyChanged(nameof(IsExpanded));
		}
	}

	public bool IsExpanded
	{
		get => !IsCollapsed;
		set => IsCollapsed = !value;
	}

	public ICommand ToggleCollapsedCommand { get; }

	public DailyReportWeekGroupViewModel(DateTime weekStart, string title, IEnumerable<DailyReportViewModel> dailyReports)
	{
		WeekStart = weekStart;
		Title = title;
		DailyReports = new ObservableList<DailyReportViewModel>(dailyReports);

		ToggleCollapsedCommand = new MvxCommand(() => IsCollapsed = !IsCollapsed);
	}
}
