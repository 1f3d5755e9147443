/*
 * Wraps a daily-report health-and-safety entry with an editable title and notes. HasChanges tracks
 * whether they differ from the entry, and ToDailyReportHealthSafety writes them back and returns
 * that same instance.
 */
using System;
using Diacritics;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class HealthSafetyViewModel : MvxNotifyPropertyChanged, IBaseReportItem, IKeyObject
{
    private readonly DailyReportHealthSafety _source;
    
    public HealthSafetyViewModel(DailyReportHealthSafety source)
    {
        _source = source ?? throw new ArgumentNullException();
        Title = source.Title;
        Notes = source.Notes;
    }
    
    #region IBaseReportItem

    public string MultilineText => Notes;

    #endregion

    #region Bindable

    private bool _isReadOnly;
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    private string _title;
    public string Title
    {
        get => _title;
        // Here Title itself serves as the IBaseReportItem title. If Truncate(2000) altered the
        // input but the stored text is unchanged, Title is raised so the view shows the stored
        // value.
        set => SetProperty(ref _title, value.Truncate(2000), hasChanged =>
        {
            if (!hasChanged && _title != value)
                RaisePropertyChanged(nameof(Title));
        });
    }

    private string _notes;
    public string Notes
    {
        get => _notes;
        set
        {
            // MultilineText mirrors Notes, so it is raised in both branches; SetProperty has
            // already raised Notes on a real change.
            if (SetProperty(ref _notes, value.Truncate(2000)))
            {
                RaisePropertyChanged(nameof(MultilineText));
                RaisePropertyChanged(nameof(HasNotes));
            }
            else if (_notes != value)
            {
                RaisePropertyChanged(nameof(MultilineText));
                RaisePropertyChanged(nameof(Notes));
            }
        }
    }
    
    #endregion

    public Guid Id => _source.Id;
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    private bool InnerHasChanges()
    {
        // Both fields were passed through Truncate by the constructor, so a loaded value that
        // Truncate alters counts as a change at once.
        return Title != _source.Title || Notes != _source.Notes;
    }
    
    public DailyReportHealthSafety ToDailyReportHealthSafety()
    {
        _source.Title = Title;
        _source.Notes = Notes;

        return _source;
    }
}
