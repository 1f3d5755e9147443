/*
 * Wraps a daily-report visitor entry for editing: name, arrival, departure and notes are copied
 * into bindable properties, changes are detected against the entry, and ToDailyReportVisitor
 * writes them back into it. Times are edited as local DateTime values while the entry holds
 * DateTimeOffset values.
 */
using System;
using Diacritics;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class VisitorViewModel : MvxNotifyPropertyChanged, IBaseReportItem, IKeyObject
{
    public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
    
    private readonly DailyReportVisitor _source;
    
    public VisitorViewModel(DailyReportVisitor source)
    {
        _source = source ?? throw new ArgumentNullException();
        // LocalDateTime turns the stored instant into local wall-clock time. Comparison and
        // write-back convert it back implicitly with the local offset, so an unedited time stays
        // equal.
        Arrival = source.Arrival?.LocalDateTime;
        Departure = source.Departure?.LocalDateTime;
        Notes = source.Notes;
        Name = source.Name;
    }
    
    #region Bindable

    private bool _isReadOnly;
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    private string _name;
    public string Name
    {
        get => _name;
        // Title mirrors Name and is raised on every set. Name is raised again when Truncate
        // altered the input but the stored name did not change.
        set => SetProperty(ref _name, value.Truncate(250), hasChanged =>
        {
            RaisePropertyChanged(nameof(Title));

            if (!hasChanged && _name != value)
                RaisePropertyChanged(nameof(Name));
        });
    }

    private DateTime? _arrival;

    public DateTime? Arrival
    {
        get => _arrival;
        // Unlike the text properties, the times are stored as given, with no dependent
        // notifications.
        set => SetProperty(ref _arrival, value);
    }

    private DateTime? _departure;

    public DateTime? Departure
    {
        get => _departure;
        set => SetProperty(ref _departure, value);
    }

    private string _notes;
    public string Notes
    {
        get => _notes;
        set
        {
            // MultilineText mirrors Notes and is raised in both branches; HasNotes can change only
            // when the stored notes do.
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

    #region IBaseReportItem

    public string Title => Name;
    public string MultilineText => Notes;
    
    #endregion
    
    public Guid Id => _source.Id;
    public DateTimeOffset? DateCreated => _source.DateCreated;
    
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();
    
    /// <summary>
    /// Arrival and Departure are compared as instants after the implicit conversion from DateTime
    /// to DateTimeOffset.
    /// </summary>
    private bool InnerHasChanges()
    {
        return Id != _source.Id || 
               Name != _source.Name || 
               Arrival != _source.Arrival || 
               Departure != _source.Departure || 
               Notes != _source.Notes;
    }
    
    /// <summary>
    /// Returns DailyReportVisitor with changes
    /// </summary>
    public DailyReportVisitor ToDailyReportVisitor()
    {
        // Overwrites the wrapped entry in place and returns it, so the caller gets the same object
        // this view model compares against.
        _source.Id = Id;
        _source.Name = Name;
        _source.Arrival = Arrival;
        _source.Departure = Departure;
        _source.Notes = Notes;

        return _source;
    }
}
