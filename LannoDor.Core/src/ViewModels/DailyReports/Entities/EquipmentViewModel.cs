/*
 * Wraps a daily-report equipment entry for editing: the constructor copies quantity, hours per
 * unit and notes, while the equipment and activity objects are assigned from outside and only
 * their ids are written back. Changing Quantity or Duration refreshes the displayed totals and
 * publishes a refresh message for the Machineries section through the MvvmCross messenger.
 * ToDailyReportEquipment writes the edited values into the wrapped entry and returns it.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.DailyReports;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class EquipmentViewModel : MvxNotifyPropertyChanged, IKeyObject, IBaseReportItem
{
    private readonly DailyReportEquipment _source;

    /// <summary>
    /// Field initializers run before the constructor body, so the messenger is ready when the
    /// constructor sets Quantity and Duration; a non-zero value publishes a refresh message during
    /// construction.
    /// </summary>
    private readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
    
    public EquipmentViewModel(DailyReportEquipment source)
    {
        _source = source ?? throw new ArgumentNullException();
        Quantity = source.Number;
        Duration = source.Hours;
        Notes = source.Notes;
    }
    
    #region Bindable

    private bool _isReadOnly;

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    private ProjectEquipment _projectEquipment;
    public ProjectEquipment ProjectEquipment
    {
        get => _projectEquipment;
        set
        {
            if (SetProperty(ref _projectEquipment, value))
            {
                // The returned tasks go to FireAndForget instead of being awaited, which keeps the
                // setter synchronous.
                RaisePropertyChanged(nameof(Name)).FireAndForget();
                RaisePropertyChanged(nameof(Title)).FireAndForget();
            }
        }
    }
    
    /// <summary>
    /// Falls back to the stored id while ProjectEquipment has not been assigned.
    /// </summary>
    public Guid ProjecEquipmentId => ProjectEquipment?.Id ?? _source.ProjectEquipmentId;

    public string Name => ProjectEquipment?.Name;
    
    private ProjectActivity _projectActivity;
    public ProjectActivity ProjectActivity
    {
        get => _projectActivity;
        set
        {
            if (SetProperty(ref _projectActivity, value))
            {
                RaisePropertyChanged(nameof(Activity)).FireAndForget();
                RaisePropertyChanged(nameof(MultilineText)).FireAndForget();
            }
        }
    }
    
    public Guid? ProjectActivityId => ProjectActivity?.Id ?? _source.ProjectActivityId;
    
    public string Activity => ProjectActivity?.Name;

    private double _quantity;
    public double Quantity
    {
        get => _quantity;
        set
        {
            if (SetProperty(ref _quantity, value))
                RefreshHours().FireAndForget();
        }
    }

    private double _duration;
    public double Duration
    {
        get => _duration;
        set
        {
            if (SetProperty(ref _duration, value))
                RefreshHours().FireAndForget();
        }
    }
    
    /// <summary>
    /// Example: Quantity 2 and Duration 3.5 give TotalHours 7 and TotalHoursStr "7h (2 x 3.5h)",
    /// with the numbers formatted by the current culture.
    /// </summary>
    public double TotalHours => Quantity * Duration;
    public string TotalHoursStr => $"{TotalHours}h ({Quantity} x {Duration}h)";

    private string _notes;
    public string Notes
    {
        get => _notes;
        set
        {
            if (SetProperty(ref _notes, value.Truncate(2000)))
                RaisePropertyChanged(nameof(HasNotes));
            else if (_notes != value)
                RaisePropertyChanged(nameof(Notes));
        }
    }

    #endregion

    #region IBaseReportItem

    public string Title => Name;
    public string MultilineText => Activity;

    #endregion
    
    public Guid Id => _source.Id;
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    private bool InnerHasChanges()
    {
        // Unlike ProjecEquipmentId, this has no fallback to the stored ids: while ProjectEquipment
        // or ProjectActivity is unset, Guid.Empty or null is compared, so HasChanges depends on
        // the assigned objects.
        return (ProjectEquipment?.Id ?? Guid.Empty) != _source.ProjectEquipmentId ||
               ProjectActivity?.Id != _source.ProjectActivityId ||
               Quantity != _source.Number ||
               Duration != _source.Hours ||
               Notes != _source.Notes;
    }

    public DailyReportEquipment ToDailyReportEquipment()
    {
        // Assign ProjectEquipment and ProjectActivity before calling this, or Guid.Empty and null
        // replace the stored ids.
        _source.ProjectEquipmentId = ProjectEquipment?.Id ?? Guid.Empty;
        _source.ProjectActivityId = ProjectActivity?.Id;
        _source.Number = Quantity;
        _source.Hours = Duration;
        _source.Notes = Notes;

        return _source;
    }
    
    private async Task RefreshHours()
    {
        // Both raises are awaited before publishing, so subscribers to RefreshReportMessage read
        // the new totals.
        await RaisePropertyChanged(nameof(TotalHours));
        await RaisePropertyChanged(nameof(TotalHoursStr));

        _messenger.Publish(new RefreshReportMessage(this) { Section = DailyReportSection.Machineries });
    }
}
