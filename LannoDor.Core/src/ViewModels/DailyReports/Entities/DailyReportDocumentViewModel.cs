/*
 * Wraps a document linked to a daily report so a view can show its title, notes, revision and
 * indicators and edit its notes. The constructor copies fields from the DailyReportDocument and
 * looks up issues through the resolved issue tracking service. Notes and ProjectDocumentId are
 * compared with the source to compute HasChanges, and ToDailyReportDocument writes them back into
 * that same source object. MoreInfo remembers the tapped control, and ContextMenuAction later
 * sends it in its message. RefreshLinkedDocument swaps in a newer revision.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Documents.Popovers;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class DailyReportDocumentViewModel : DocumentItemViewModel, IDocumentViewModel
{
    private readonly DailyReportDocument _source;
    private bool _isReadOnly;
    private string _title;
    private string _notes;


    /// <summary>
    /// Resolved from the IoC container on every access rather than stored.
    /// </summary>
    private IMvxMessenger _messenger => Mvx.IoCProvider.Resolve<IMvxMessenger>();
    public DateTimeOffset CreatedOn => _source.DateCreated;
    public Guid Id { get; private set; }
    public Guid DailyReportId { get; private set; }
    public Guid? ParentFolderId { get; private set; }
    public Guid ProjectDocumentId { get; set; }
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }
    /// <summary>
    /// True whenever the base class holds no linked Document.
    /// </summary>
    public bool IsRestrictedAccess => Document == null;

    public string Title
    {
        get => _title;
        // When the stored value does not change but differs from the incoming value, the value was
        // shortened to the stored one, so Title is raised anyway to make a bound view re-read the
        // kept text.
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
            // SetProperty already raises Notes on a change, so only the dependent HasNotes is
            // added here; the else branch re-raises Notes when shortening left the stored text
            // unchanged.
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

    public override Guid GetId()
    {
        return Id;
    }
    public bool HasNotes => !string.IsNullOrEmpty(Notes);
    public bool HasChanges => InnerHasChanges();
    public bool ShowRevision => true;
    public string FormattedRevision => DocumentHelper.GetFormattedRevision(Document) ?? "";
    public object MoreInfoButton { get; private set; }
    public ICommand MoreInfoCommand { get; private set; }
    public ICommand ContextMenuCommand { get; private set; }

    public DailyReportDocumentViewModel(DailyReportDocument source, StorageInfo storageInfo, bool canDelete) : base(source.LinkedDocument, storageInfo, 3)
    {
        // The base constructor has already read source.LinkedDocument by the time this check runs.
        _source = source ?? throw new ArgumentNullException("DailyReportDocument is required for its view model");
        Id = _source.Id;
        ProjectDocumentId = _source.ProjectDocumentId;
        ParentFolderId = _source.ParentFolderId;
        DailyReportId = _source.DailyReportId;
        // Null when there is no linked document.
        Title = _source.LinkedDocument?.DisplayName;
        Notes = _source.Notes;
        IsReadOnly = !canDelete;
        IsViewerSupported = _source.IsViewable;
        if (_source.LinkedDocument != null)
        {
            HasTakeoffs = _source.LinkedDocument.HasTakeoffs;
            // Issues are looked up by RevisionOf when it is set, otherwise by the document's own
            // Id.
            HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(_source.LinkedDocument.RevisionOf ?? _source.LinkedDocument.Id);
        }
    }
    protected override void InitCommands()
    {
        base.InitCommands();
        MoreInfoCommand = CommandFactory.CreateCommand<object>(MoreInfo);
        ContextMenuCommand = CommandFactory.CreateCommand<LinkedDocumentAction>(ContextMenuAction);
    }
    private void ContextMenuAction(LinkedDocumentAction action)
    {
        // MoreInfoButton is only set by MoreInfo, so it holds the sender of the last MoreInfo
        // call, or null if MoreInfo has not run.
        _messenger.Publish(new LinkedDocumentActionMessage(MoreInfoButton)
        {
            LinkedDocument = this,
            Action = action
        });
    }
    private void MoreInfo(object sender)
    {
        MoreInfoButton = sender;
        this.ShowPopoverViewModel<DocumentMenuViewModel>(sender, null);
    }
    private bool InnerHasChanges()
    {
        // Title is not compared, so a title change alone does not count as a change.
        return (Notes != _source.Notes) || (_source.ProjectDocumentId != ProjectDocumentId);
    }
    /// <summary>
    /// Mutates and returns the same source instance, so HasChanges reads false right after this
    /// call.
    /// </summary>
    public DailyReportDocument ToDailyReportDocument()
    {
        _source.Notes = Notes;
        _source.ProjectDocumentId = ProjectDocumentId;
        return _source;
    }
    public void RefreshLinkedDocument(Document linkedRevision)
    {
        // Title is updated even for a null revision, while the fields below keep their previous
        // values in that case.
        Title = linkedRevision?.DisplayName;

        if (linkedRevision != null)
        {
            Document = linkedRevision;
            DownloadStatus = linkedRevision.DownloadStatus;
            HasAnnotations = linkedRevision.HasAnnotations;
            HasTakeoffs = linkedRevision.HasTakeoffs;
            HasWorkflows = linkedRevision.HasWorkflows;
            HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(linkedRevision.RevisionOf ?? linkedRevision.Id);

            // Reset because it belonged to the previously linked revision.
            _thumbnailUrl = null;
        }
    }
}
