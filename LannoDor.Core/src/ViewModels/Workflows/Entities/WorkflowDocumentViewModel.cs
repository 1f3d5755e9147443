/*
 * View model for one document linked to a workflow. It passes the linked document to the base item
 * and keeps the editable Notes and document id. HasChanges compares them with the wrapped
 * WorkflowDocument, and ToWorkflowDocument writes them back into that same object. MoreInfo opens
 * the document menu and stores the tapped control. Menu choices then go out as
 * LinkedDocumentActionMessage through the messenger, carrying that control. RefreshLinkedDocument
 * points the item at another revision.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Documents.Popovers;

namespace LannoDor.Core.ViewModels.Workflows.Entities;

public class WorkflowDocumentViewModel : DocumentItemViewModel, IDocumentViewModel, IDocumentMenuCallerViewModel
{
    private bool _isReadOnly;
    private string _title;
    private string _notes;

    private readonly WorkflowDocument _source;
    
    public WorkflowDocumentViewModel(WorkflowDocument source, StorageInfo storageInfo,  bool canDelete) 
        : base(source.LinkedDocument, storageInfo, 3)
    {
        _source = source ?? throw new ArgumentNullException("WorkflowDocument is required for its view model");

        Id = _source.Id;
        ProjectDocumentId = _source.DocumentId;
        ParentFolderId = _source.ParentFolderId;
        WorkflowId = _source.WorkflowId;
        
        Title = source.LinkedDocument?.DisplayName;
        Notes = source.Notes;

        // The item is read-only exactly when the caller does not allow deletion.
        IsReadOnly = !canDelete;
        IsViewerSupported = source.IsViewable;

        if (source.LinkedDocument != null)
        {
            HasTakeoffs = _source.LinkedDocument.HasTakeoffs;
            // Issues are looked up by the root document: RevisionOf when set, otherwise the
            // document's own id.
            HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(source.LinkedDocument.RevisionOf.GetValueOrDefault(source.LinkedDocument.Id));
        }
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        
        MoreInfoCommand = CommandFactory.CreateCommand<object>(MoreInfo);
        ContextMenuCommand = CommandFactory.CreateCommand<LinkedDocumentAction>(ContextMenuAction);
    }

    public override Guid GetId() => Id;

    /// <summary>
    /// The message carries MoreInfoButton from the last MoreInfo call, so MoreInfo has to run first
    /// for the popover to have an anchor; before that it is null.
    /// </summary>
    private void ContextMenuAction(LinkedDocumentAction action)
    {
        _messenger.Publish(new LinkedDocumentActionMessage(MoreInfoButton)
        {
            LinkedDocument = this,
            Action = action,
        });
    }

    public DateTimeOffset CreatedOn => _source.DateCreated;
    public Guid Id { get; private set; }
    public Guid WorkflowId { get; private set; }
    public Guid? ParentFolderId { get; private set; }
    public Guid ProjectDocumentId { get; set; }
    public bool IsReadOnly
    {
        get => _isReadOnly; 
        set => SetProperty(ref _isReadOnly, value);
    }

    public bool IsRestrictedAccess => Document == null;

    public string Title
    {
        get => _title;
        set
        {
            // Titles are cut to 250 characters; if the cut value equals the stored one while the
            // incoming text differs, the callback still raises PropertyChanged so a bound editor
            // shows the truncated text again.
            SetProperty(ref _title, value.Truncate(250), hasChanged =>
            {
                if (!hasChanged && _title != value) RaisePropertyChanged(nameof(Title));
            });
        }
    }
    
    public string Notes
    {
        get => _notes;
        set
        {
            // Notes are cut to 2000 characters; a real change also notifies HasNotes, and a no-op
            // caused by truncation re-notifies Notes so the view drops the extra text.
            if (SetProperty(ref _notes, value.Truncate(2000)))
                RaisePropertyChanged(nameof(HasNotes));
            else if (_notes != value) RaisePropertyChanged(nameof(Notes));
        }
    }

    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    
    public bool HasChanges => InnerHasChanges();

    public bool ShowRevision => false;

    public string FormattedRevision => string.Empty;

    public object MoreInfoButton { get; private set; }
    public ICommand MoreInfoCommand { get; private set; }
    public ICommand ContextMenuCommand { get; private set; }

    private void MoreInfo(object sender)
    {
        MoreInfoButton = sender;

        this.ShowPopoverViewModel<DocumentMenuViewModel>(sender, null, null, false);
    }

    /// <summary>
    /// Resolved from the IoC container on every access rather than stored.
    /// </summary>
    private IMvxMessenger _messenger => Mvx.IoCProvider.Resolve<IMvxMessenger>();
    
    private bool InnerHasChanges()
    {
        // After ToWorkflowDocument copies the edits back, both comparisons match and this returns
        // false.
        return Notes != _source.Notes || _source.DocumentId != ProjectDocumentId;
    }
    
    /// <summary>
    /// Mutates and returns the very instance given to the constructor, not a copy.
    /// </summary>
    public WorkflowDocument ToWorkflowDocument()
    {
        _source.Notes = Notes;
        _source.DocumentId = ProjectDocumentId;

        return _source;
    }

    public void RefreshLinkedDocument(Document linkedRevision)
    {
        // Title is updated even for null, which clears it, while the remaining state keeps the old
        // document when no revision is given.
        Title = linkedRevision?.DisplayName;
        if (linkedRevision == null) return;

        Document = linkedRevision;
        DownloadStatus = linkedRevision.DownloadStatus;
        HasAnnotations = linkedRevision.HasAnnotations;
        HasTakeoffs = linkedRevision.HasTakeoffs;
        HasWorkflows = linkedRevision.HasWorkflows;
        HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(linkedRevision.RevisionOf.GetValueOrDefault(linkedRevision.Id));
        // Resets the base class's thumbnail URL field so it no longer refers to the previous
        // revision.
        _thumbnailUrl = null;
    }
}
