/*
 * Wraps a daily-report delivery entry for editing: the constructor copies its fields into bindable
 * properties, the setters pass text through Truncate and notify dependent properties, HasChanges
 * compares the edited values with the wrapped entry, and ToDailyReportDelivery writes them back.
 * The wrapped entry is not modified until that call.
 */
using System;
using Diacritics;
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

public class DeliveryViewModel : MvxNotifyPropertyChanged, IBaseReportItem, IKeyObject
{
    /// <summary>
    /// Resolved from the MvvmCross IoC container as the object is built, so the binder must be
    /// registered first.
    /// </summary>
    public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
    
    private readonly DailyReportDelivery _source;
    
    public DeliveryViewModel(DailyReportDelivery source)
    {
        _source = source ?? throw new ArgumentNullException();
        // Loading through the setters runs Truncate on the stored text, so if Truncate alters a
        // loaded value, HasChanges is true right after construction.
        From = source.From;
        // The entry holds a DateTimeOffset and the editor uses local wall-clock time. Comparison
        // and write-back convert it back implicitly with the local offset, so an unedited time
        // stays equal as the same instant.
        Time = source.Time?.LocalDateTime;
        TrackingNumber = source.TrackingNumber;
        Content = source.Content;
        Notes = source.Notes;
    }
    
    #region Bindable

    private bool _isReadOnly;
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    public DateTimeOffset? DateCreated => _source.DateCreated;

    private string _from;
    public string From
    {
        get => _from;
        // The callback receives whether the stored value changed. Title mirrors From, so it is
        // raised either way. If nothing changed but Truncate(250) altered the input, From is
        // raised anyway so the view re-reads the stored text.
        set => SetProperty(ref _from, value.Truncate(250), hasChanged =>
        {
            RaisePropertyChanged(nameof(Title));

            if (!hasChanged && _from != value)
                RaisePropertyChanged(nameof(From));
        });
    }

    private DateTime? _time;
    public DateTime? Time
    {
        get => _time;
        set => SetProperty(ref _time, value, hasChanged =>
        {
            if (!hasChanged && _time != value)
                RaisePropertyChanged(nameof(Time));
        });
    }

    private string _trackingNumber;
    public string TrackingNumber
    {
        get => _trackingNumber;
        set => SetProperty(ref _trackingNumber, value.Truncate(250), hasChanged =>
        {
            if (!hasChanged && _trackingNumber != value)
                RaisePropertyChanged(nameof(TrackingNumber));
        });
    }

    private string _content;
    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value.Truncate(2000), hasChanged =>
        {
            RaisePropertyChanged(nameof(MultilineText));
            
            if (!hasChanged && _content != value)
                RaisePropertyChanged(nameof(Content));
        });
    }

    private string _notes;
    public string Notes
    {
        get => _notes;
        set
        {
            // On a real change SetProperty already raises Notes, so only HasNotes needs an extra
            // raise; the else branch pushes the stored value back when Truncate altered the input.
            if (SetProperty(ref _notes, value.Truncate(2000)))
                RaisePropertyChanged(nameof(HasNotes));
            else if (_notes != value)
                RaisePropertyChanged(nameof(Notes));
        }
    }
    
    #endregion

    public Guid Id => _source.Id;
    
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    #region IBaseReportItem
    
    public string Title => From;
    public string MultilineText => Content;
    
    #endregion
    
    private bool InnerHasChanges()
    {
        return From != _source.From || 
               Time != _source.Time ||
               TrackingNumber != _source.TrackingNumber ||
               Content != _source.Content || 
               Notes != _source.Notes;
    }
    
    /// <summary>
    /// Returns DailyReportDelivery with changes
    /// </summary>
    public DailyReportDelivery ToDailyReportDelivery()
    {
        // Overwrites the wrapped entry in place and returns that same instance, so later
        // HasChanges checks compare against the written values.
        _source.From = From;
        _source.Time = Time;
        _source.TrackingNumber = TrackingNumber;
        _source.Content = Content;
        _source.Notes = Notes;

        return _source;
    }
}
