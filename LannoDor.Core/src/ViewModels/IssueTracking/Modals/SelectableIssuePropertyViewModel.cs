/*
 * Represents one issue export column that can be ticked, with a display name and an optional id.
 * The toggle command flips the selection only while the item is enabled.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Settings;
using System;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class SelectableIssuePropertyViewModel : SelectableItemViewModel
{
    public SelectableIssuePropertyViewModel()
    {
    }

    /// <summary>
    /// Runs the name and column constructor first, then sets Id.
    /// </summary>
    public SelectableIssuePropertyViewModel(Guid id, string nameKey, IssueExportColumns column, bool defaultValue = false)
        : this(nameKey, column, defaultValue)
    {
        Id = id;
    }

    public SelectableIssuePropertyViewModel(string nameKey, IssueExportColumns column, bool defaultValue = false)
    {
        // User-defined columns use nameKey as the name as it is; all other columns treat it as a
        // localization key.
        Name = column == IssueExportColumns.UserDefined ? nameKey : Localize(nameKey);
        Selected = defaultValue;
        Column = column;
    }

    public Guid Id { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool SelectedPreviousValue { get; set; }

    public IssueExportColumns Column { get; private set; }

    public ICommand ToggleSelectedCommand { get; private set; }

    protected override void InitCommands()
    {
        base.InitCommands();
        // The command's can-execute follows Enabled, so a disabled item cannot be toggled.
        ToggleSelectedCommand = new MvvmCross.Commands.MvxCommand(() => Selected = !Selected, () => Enabled);
    }
}
