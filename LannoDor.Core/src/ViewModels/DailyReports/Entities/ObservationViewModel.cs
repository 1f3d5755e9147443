/*
 * Wraps a daily-report observation with an editable title and notes. HasChanges compares them with
 * the entry, and ToDailyReportObservation copies them back.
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

public class ObservationViewModel : MvxNotifyPropertyChanged, IBaseReportItem, IKeyObject
{
    private readonly DailyReportObservation _source;
    
    public ObservationViewModel(DailyReportObservation source)
    {
        _source = source ?? throw new ArgumentNullException();
        Title = source.Title;
        Notes = source.Notes;
    }
    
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
        // When Truncate(250) alters the input but the stored title stays the same, SetProperty
        // raises nothing, so Title is raised here to make the view re-read the stored title.
        set => SetProperty(ref _title, value.Truncate(250), hasChanged =>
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
            // The notification tasks are not awaited. The else branch skips MultilineText because
            // the stored notes it mirrors did not change.
            if (SetProperty(ref _notes, value.Truncate(2000)))
            {
                RaisePropertyChanged(nameof(HasNotes)).FireAndForget();
                RaisePropertyChanged(nameof(MultilineText)).FireAndForget();
            }
            else if (_notes != value)
                RaisePropertyChanged(nameof(Notes)).FireAndForget();
        }
    }
    
    #endregion
    
    public Guid Id => _source.Id;
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    #region IBaseReportItem
    public string MultilineText => Notes;
    #endregion

    private bool InnerHasChanges()
    {
        return Title != _source.Title || Notes != _source.Notes;
    }
    
    /// <summary>
    /// Writes into the wrapped entry and returns that same instance, not a new one.
    /// </summary>
    public DailyReportObservation ToDailyReportObservation()
    {
        _source.Title = Title;
        _source.Notes = Notes;

        return _source;
    }
}
