/*
 * Describes an active filter shown as a removable pill, whose text is built from a prefix and a
 * value. The remove action comes from the caller.
 */
using System;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class DailyReportFilterPillViewModel
{
    public DailyReportListColumn Column { get; }
    public string Prefix { get; }
    public string Value { get; }
    /// <summary>
    /// For example, Prefix "Status" and Value "Draft" give "Status: Draft".
    /// </summary>
    public string FilterText => Prefix + ": " + Value;
    public ICommand RemoveCommand { get; }

    public DailyReportFilterPillViewModel(DailyReportListColumn column, string prefix, string value, Action remove)
    {
        Column = column;
        Prefix = prefix;
        Value = value;
        RemoveCommand = new MvxCommand(remove);
    }
}
