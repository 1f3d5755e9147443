/*
 * Editable view model for a workflow photo. It copies Title and Notes from the WorkflowPhoto,
 * truncated to 250 and 2000 characters, and reports HasChanges by comparing them with the source.
 * ToWorkflowPhoto writes the edits back to the source. The menu commands show a popover and
 * publish PhotoMenuActionMessage with the photo id and an action; only the download action carries
 * a parameter, the sender saved when the menu was opened.
 */
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.PhotosExplorer;
using LannoDor.Core.ViewModelsContext;
using System.Windows.Input;
using LannoDor.Core.Enums;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.Workflows.Entities;

public class WorkflowPhotoViewModel : BaseSelectablePhotoViewModel, IPhotoViewModel, IPhotoMenuViewModel
{
    private readonly WorkflowPhoto _source;
    private bool _isReadOnly;

    public DateTimeOffset CreatedOn => _source.DateCreated;

    public Guid WorkflowId { get; }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    private string _title;
    public new string Title
    {
        get => _title;
        // The value is truncated before storing; when SetProperty reports no change but the raw
        // input differs (a 300-character entry cut to the already stored 250), Title is raised
        // anyway so the editor shows the stored text.
        set => SetProperty(ref _title, value.Truncate(250), hasChanged =>
        {
            if (!hasChanged && _title != value)
            {
                RaisePropertyChanged(nameof(Title));
            }
        });
    }

    private string _notes;
    public string Notes
    {
        get => _notes;
        set
        {
            // A real change also refreshes HasNotes; input that truncates to the stored text
            // re-raises Notes so the view drops the extra characters.
            if (SetProperty(ref _notes, value.Truncate(2000)))
            {
                RaisePropertyChanged(nameof(HasNotes));
            }
            else if (_notes != value)
            {
                RaisePropertyChanged(nameof(Notes));
            }
        }
    }

    public ICommand PhotoMenuCommand { get; set; }
    public ICommand DeletePhotoCommand { get; set; }
    public ICommand EditPhotoCommand { get; set; }
    public ICommand DownloadPhotoCommand { get; set; }
    public object DownloadParameter { get; set; }
    public bool CanEditPhoto { get; }

    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();

    /// <summary>
    /// A photo without TakenOn passes the default DateTimeOffset to the base; canEditPhoto defaults
    /// to true and gates the photo menu.
    /// </summary>
    public WorkflowPhotoViewModel(WorkflowPhoto source, StorageInfo storageInfo, bool canDelete, string uploaderName, bool canEditPhoto = true) : base(source.Id, source.Extension, source.UserCreatedId, uploaderName, source.TakenOn.GetValueOrDefault(), source.ProjectId, storageInfo, canDelete)
    {
        _source = source ?? throw new ArgumentNullException();
        WorkflowId = _source.WorkflowId;

        // Assigned through the truncating setters, so a source name longer than 250 characters
        // makes HasChanges true straight away.
        Title = source.Name;
        Notes = source.Notes;

        CanEditPhoto = canEditPhoto;
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        // CanExecute returns CanEditPhoto, which is fixed at construction.
        PhotoMenuCommand = CommandFactory.CreateCommand<object>(ShowPhotoMenu, _ => CanEditPhoto);
        EditPhotoCommand = CommandFactory.CreateCommand(EditPhoto);
        DownloadPhotoCommand = CommandFactory.CreateCommand(DownloadPhoto);        
        DeletePhotoCommand = CommandFactory.CreateCommand(DeletePhoto);
    }

    private bool InnerHasChanges()
    {
        return Title != _source.Name || Notes != _source.Notes;
    }

    public WorkflowPhoto ToWorkflowPhoto()
    {
        // A blank or whitespace title keeps the previous name, and Title is reset to the saved
        // name so the view matches; Notes are copied unchanged, and the same source instance is
        // returned after being modified.
        _source.Name = !string.IsNullOrWhiteSpace(Title) ? Title : _source.Name;
        Title = _source.Name;
        _source.Notes = Notes;

        return _source;
    }

    public void DiscardTitle()
    {
        // Reverts only the title; Notes keep their unsaved edits.
        Title = _source.Name;
    }

    private void ShowPhotoMenu(object sender)
    {
        // Stored so a later DownloadPhoto can pass the menu's originating view along with the
        // message.
        DownloadParameter = sender;
        this.ShowPopoverViewModel<PhotosMenuViewModel>(sender);
    }

    private void EditPhoto()
    {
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
        // Subscribers tell photos apart by Id; Edit and Delete send a null parameter.
        _messenger.Publish(new Messages.Photos.PhotoMenuActionMessage(this, Id, parameter, action));
    }
}
