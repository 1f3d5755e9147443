/*
 * Lists a document's revisions and lets the user switch the calling viewer to another revision.
 * Prepare deserializes the document and the project timezone. Initialize fetches the revisions and
 * the project users, forces every revision after the first to not current, and builds one
 * RevisionItem per revision. Each item carries an uploader name, a formatted date and badge flags,
 * and revisions other than the displayed document also get a switch action. Selecting an item runs
 * its action, which publishes DocumentChangedMessage, closes this view and asks CallingViewModel
 * to load that revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using MvvmCross.Localization;
using Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.Converters;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Database.Entities;
using Extensions;

namespace LannoDor.Core.ViewModels.Viewer;

public class DocumentRevisionsViewModel : BaseViewModel, IHasCallingViewModel<IDocumentRevisionViewModel>
{
    private readonly DocumentService _documentService;
    private readonly IProjectService _projectService;

    private readonly IMvxTextProvider _mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

    private IEnumerable<User> _projectUsers;
    private Timezone _projectTimezone;
    private Document _document;

    private ObservableList<RevisionItem> _revisions = new();
    
    private System.Windows.Input.ICommand _revisionSelected;
    private System.Windows.Input.ICommand _learnMoreCommand;

    public DocumentRevisionsViewModel(DocumentService documentService, IProjectService projectService)
    {
        _documentService = documentService;
        _projectService = projectService;
    }

    public Document Document => _document;

    public override void Prepare(LegacyNavigationModel parameter)
    {
        _document = parameter.Get("document", d => d.Deserialize<Document>());
        _projectTimezone = parameter.Get("projectTimezone", d => d.Deserialize<Timezone>());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        var documents = (await _documentService.GetRevisionsForDocument(_document.Id)).Safe().ToArray();
        _projectUsers = (await _projectService.GetUsers(_document.ProjectId, false, true, true)).ToArray();

        var revisions = new List<RevisionItem>();

        // The first returned revision keeps whatever IsCurrentRevision flag the service gave it.
        // With three revisions, only the second and third are set to false here.
        var notCurrentDocs = documents.Skip(1).Safe();
        foreach (var d in notCurrentDocs)
        {
            d.IsCurrentRevision = false;
        }

        var dateConverter = new DateConverter();

        foreach (var document in documents)
        {
            // When no project user has the uploader's id, FirstOrFormerUser receives that id, or
            // the default value when UploadedBy is null.
            var uploadedBy = _projectUsers.FirstOrFormerUser(u => u.UserId == document.UploadedBy, document.UploadedBy.GetValueOrDefault());
            var by = _mvxTextProvider.GetText("by");
            // The version date, not UploadedOn, is converted to local time and formatted with the
            // "docRevisionFormat" parameter, and the result is stored as UploadedOnFormatted.
            var dt = document.VersionDate.ToLocalTime();
            var versionDateFormatted = dateConverter.Convert(dt, typeof(string), "docRevisionFormat", System.Globalization.CultureInfo.CurrentCulture) as string;
            var revision = new RevisionItem
            {
                RevisionName = DocumentHelper.GetDisplayableRevisionName(document.RevisionName, true),
                VersionName = document.VersionName,
                VersionDate = document.VersionDate,
                UploadedOn = document.UploadedOn,
                By = by,
                UploadedBy = uploadedBy?.FullName,
                UploadedOnFormatted = versionDateFormatted,
                IsCurrentRevision = document.IsCurrentRevision,
                ShowOriginalBadge = document.IsOriginal && !document.IsReuploaded,
                ShowReuploadedIcon = document.IsReuploaded,
                OriginalBadgeText = _mvxTextProvider.GetText("original"),
            };

            // The revision matching the displayed document gets no Action, so RevisionSelected
            // ignores taps on it.
            if (_document.Id != document.Id)
            {
                revision.Action = async () =>
                {
                    _messenger.Publish(new DocumentChangedMessage(this));
                    // ChangeRevision relies on CallingViewModel being set, because it loads the
                    // revision through the caller after closing this view.
                    await ChangeRevision(document.Id).Safe();
                };
            }

            // This reads the flag after the loop above, so only the first revision can show the
            // "current" text.
            revision.IsCurrentFormatted = revision.IsCurrentRevision ? _mvxTextProvider.GetText("current") : _mvxTextProvider.GetText("not_current");
            
            revisions.Add(revision);
        }

        // RevisionsCount and HasReuploadedRevisions are computed from Revisions, so change
        // notifications are raised for them by hand after the items are added.
        Revisions.AddRange(revisions);
        await RaisePropertyChanged(() => RevisionsCount);
        await RaisePropertyChanged(() => HasReuploadedRevisions);
    }

    public bool IsCurrentRevision => _document.IsCurrentRevision;
    public int RevisionsCount => Revisions.Count;

    public ObservableList<RevisionItem> Revisions
    {
        get => _revisions;
        set => SetProperty(ref _revisions, value);
    }

    public string ProcoreReorderedMessage => _mvxTextProvider.GetText("procore_reordered_message");
    public string LearnMoreText => _mvxTextProvider.GetText("learn_more");
    public string LearnMoreUrl => _mvxTextProvider.GetText("procore_reordered_learn_more_url");

    public bool HasReuploadedRevisions => 
        Revisions?.Any(r => r.ShowReuploadedIcon) ?? false;

    public System.Windows.Input.ICommand RevisionSelected =>
        _revisionSelected ??= new MvvmCross.Commands.MvxAsyncCommand<RevisionItem>(async (revision) =>
        {
            if (revision.Action is null)
            {
                return;
            }

            await revision.Action();
        });

    public System.Windows.Input.ICommand LearnMoreCommand =>
        _learnMoreCommand ??= new MvvmCross.Commands.MvxCommand(() =>
        {
            DeviceInfo.OpenUrl(_mvxTextProvider.GetText("procore_reordered_learn_more_url"));
        });

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        if (CallingViewModel != null)
        {
            CallingViewModel.IsRevisionsShown = false;
        }
    }

    public IDocumentRevisionViewModel CallingViewModel { get; set; }

    private async Task ChangeRevision(Guid documentId)
    {
        await NavigationService.Close(this);
        // Closes this view first, then loads the chosen revision in the caller starting at page 1,
        // with the remaining flags passed by position.
        await CallingViewModel.LoadDocument(documentId, 1, true, false, false, true).Safe();
    }
}
