/*
 * Wraps a daily report photo for display and editing of its name and notes. It also offers a
 * popover menu whose edit, download and delete actions are published as PhotoMenuActionMessage.
 * Title and Notes are edited locally and compared with the DailyReportPhoto source for HasChanges.
 * ToDailyReportPhoto writes them back into that source object, and DiscardTitle reverts the title.
 * ShowPhotoMenu must run before DownloadPhoto so the download carries the menu's sender.
 */
using System;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.PhotosExplorer;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class DailyReportPhotoViewModel : BaseSelectablePhotoViewModel, IPhotoViewModel, IPhotoMenuViewModel
{
    private bool _isReadOnly;
    private string _title;
    private string _notes;
    private readonly DailyReportPhoto _source;

    public DateTimeOffset CreatedOn => _source.DateCreated;
    public Guid DailyReportId { get; }
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }
    public string Title
    {
        get => _title;
        // If shortening leaves the stored title unchanged while the incoming text differs, Title
        // is raised so a bound field shows the kept value.
        set => SetProperty(ref _title, value.Truncate(250), hasChanged =>
        {
            if (!hasChanged && _title != value)
            {
                RaisePropertyChanged("Title");
            }
        });
    }
    public string Notes
    {
        get => _notes;
        set
        {
            // On a real change only HasNotes needs raising here; otherwise Notes is re-raised when
            // the incoming text differs from what was stored.
            if (SetProperty(ref _notes, value.Truncate(2000)))
            {
                RaisePropertyChanged("HasNotes");
            }
            else if (_notes != value)
            {
                RaisePropertyChanged("Notes");
            }
        }
    }
    public System.Windows.Input.ICommand PhotoMenuCommand { get; set; }
    public System.Windows.Input.ICommand DeletePhotoCommand { get; set; }
    public System.Windows.Input.ICommand EditPhotoCommand { get; set; }
    public System.Windows.Input.ICommand DownloadPhotoCommand { get; set; }
    public object DownloadParameter { get; set; }
    public bool CanEditPhoto { get; }
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    public DailyReportPhotoViewModel(DailyReportPhoto source, StorageInfo storageInfo, bool canDelete,
        string uploaderName, bool canEditPhoto = true)
        : base(source.Id, source.Extension, source.UserCreatedId, uploaderName, source.TakenOn ?? default, source.ProjectId, storageInfo, canDelete)
    {
        _source = source ?? throw new ArgumentNullException();
        DailyReportId = _source.DailyReportId;
        Title = source.Name;
        Notes = source.Notes;
        CanEditPhoto = canEditPhoto;
    }
    protected override void InitCommands()
    {
        base.InitCommands();
        // The menu can only execute when CanEditPhoto is true; the other commands carry no such
        // condition.
        PhotoMenuCommand = CommandFactory.CreateCommand<object>(ShowPhotoMenu, _ => CanEditPhoto);
        EditPhotoCommand = CommandFactory.CreateCommand(EditPhoto);
        DownloadPhotoCommand = CommandFactory.CreateCommand(DownloadPhoto);
        DeletePhotoCommand = CommandFactory.CreateCommand(DeletePhoto);
    }
    private bool InnerHasChanges()
    {
        // Unlike the document view model, a title edit counts as a change here.
        return (Title != _source.Name) || (Notes != _source.Notes);
    }
    public DailyReportPhoto ToDailyReportPhoto()
    {
        // A null, empty or whitespace title keeps the existing name; e.g. Title "  " with Name
        // "IMG_1" leaves Name "IMG_1" and resets Title to "IMG_1".
        _source.Name = !string.IsNullOrWhiteSpace(Title) ? Title : _source.Name;
        Title = _source.Name;
        _source.Notes = Notes;
        return _source;
    }
    public void DiscardTitle()
    {
        Title = _source.Name;
    }
    private void ShowPhotoMenu(object sender)
    {
        // Kept so DownloadPhoto can pass the same sender; it stays null until the menu has been
        // shown once.
        DownloadParameter = sender;
        this.ShowPopoverViewModel<PhotosMenuViewModel>(sender);
    }
    private void EditPhoto()
    {
        // Edit and delete send no parameter; only download carries DownloadParameter.
        SendMenuActionMessage(null, PhotoMenuAction.Edit);
    }
    private void DownloadPhoto()
    {
        SendMenuActionMessage(DownloadParameter, PhotoMenuAction.Download);
    }
    private void DeletePhoto()
    {
        SendMenuActionMessage(null, PhotoMenuAction.Delete);
    }
    private void SendMenuActionMessage(object parameter, PhotoMenuAction action)
    {
        _messenger.Publish(new PhotoMenuActionMessage(this, Id, parameter, action));
    }
}
