/*
 * Backs a modal that previews one document from a list passed in by navigation. It shows a page
 * thumbnail, the document's position in the list and the details of its current version, and lets
 * the user move between documents, open or share one, or show its revisions. Prepare copies the
 * navigation data, and Initialize then loads the thumbnail, the project users and the version
 * details, in that order. Switching documents runs through DisplayDocument, HandleDisplayDocument
 * and LoadDocument, which save the outgoing document and then reload everything for the new one.
 * Open, share and update are not carried out here; they are published as
 * LinkedDocumentActionMessage for subscribers to handle.
 */
namespace LannoDor.Core.ViewModels.Documents.Modals
{
    using global::Extensions;
    using MvvmCross;
    using MvvmCross.Commands;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;
    using LannoDor.Client;
    using LannoDor.Client.Entities;
    using LannoDor.Client.Helpers;
    using LannoDor.Core.Converters;
    using LannoDor.Core.DownloadCacheEx;
    using LannoDor.Core.Enums.Documents;
    using LannoDor.Core.Extensions;
    using LannoDor.Core.Helpers;
    using LannoDor.Core.Interfaces;
    using LannoDor.Core.Messages.Documents;
    using LannoDor.Core.Models.Navigation;
    using LannoDor.Core.ViewModels.Viewer;

    using LannoDor.Logging;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    using Timezone = LannoDor.Client.Entities.Timezone;

    public class DocumentPreviewViewModel : BaseViewModel<DocumentPreviewNavModel>, IDocumentRevisionViewModel
    {
        private readonly ILannoDorFileDownloadCache _downloadCacheService;
        private readonly IDocumentDownloadService _documentDownloadService;
        private readonly IProjectService _projectService;
        private readonly IDocumentService _documentService;

        private Timezone _projectTimezone;
        private LannoDor.Database.Entities.User[] _projectUsers;

        /// <summary>
        /// Can-execute predicate of DisplayDocument. With three documents, only indices 0 to 2
        /// pass, so going next from the last document asks for 3 and is refused. When Documents is
        /// null, DocumentsCount is -1, so every index fails.
        /// </summary>
        public bool CanDisplayDocument(int index)
        {
            return index >= 0 && index < this.DocumentsCount;
        }

        /// <summary>
        /// The setter raises CurrentDocumentFormatted only on a real change. The constructor's
        /// subscription also raises all properties whenever this property changes.
        /// </summary>
        public IDocumentViewModel CurrentDocument
        {
            get => _currentDocument;
            set
            {
                if (SetProperty(ref _currentDocument, value))
                {
                    this.RaisePropertyChanged(nameof(CurrentDocumentFormatted));
                }
            }
        }

        /// <summary>
        /// Assigned by LoadVersionSet. A change refreshes the derived VersionSetFormatted text.
        /// </summary>
        public RevisionItem RevisionItem
        {
            get => _revisionItem;
            set
            {
                if (SetProperty(ref _revisionItem, value))
                {
                    this.RaisePropertyChanged(nameof(VersionSetFormatted));
                }
            }
        }

        /// <summary>
        /// A null CurrentDocument fails the property pattern, so it falls back to the
        /// "file_open_with" text.
        /// </summary>
        public string OpenText => Localize((this.CurrentDocument is { IsViewerSupported: true })
            ? "report_doc_details_open_document"
            : "file_open_with");

        /// <summary>
        /// Null until RevisionItem is set; it is assigned only by LoadVersionSet.
        /// </summary>
        public string VersionSetFormatted => this.RevisionItem == null ? null : $"{this.RevisionItem.VersionName} ({this.RevisionItem.UploadedOnFormatted})";

        public ObservableList<IDocumentViewModel> Documents { get; set; } = new ObservableList<IDocumentViewModel>();

        private LannoDor.Client.Entities.Document _selectedRevision;

        /// <summary>
        /// ImageUrl formats this as three digits when building the archive file name, so page 7
        /// gives "page_007_thumbnail.png".
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        private IDocumentViewModel _currentDocument;

        /// <summary>
        /// The getter checks cases in order. It returns null for unsupported documents, and the
        /// thumbnail file inside the local archive for downloaded ones. It returns the stored value
        /// when past page 1 or already set, and otherwise the document's own ThumbnailUrl.
        /// GetPageThumbnail returns null in the first two cases, so those cases are resolved here
        /// rather than in the setter.
        /// </summary>
        public string ImageUrl
        {
            get
            {
                if (!this.CurrentDocument.IsViewerSupported)
                    return null;

                if (this.CurrentDocument.IsDownloaded)
                {
                    string url = this._documentDownloadService.GetFilePathFromArchive(
                        this.CurrentDocument.ProjectDocumentId,
                        $"page_{CurrentPage:000}_thumbnail.png");

                    return url;
                }

                if (this.CurrentPage > 1 || !string.IsNullOrWhiteSpace(this._imageUrl))
                {
                    return _imageUrl;
                }

                return this.CurrentDocument?.ThumbnailUrl;
            }
            set => SetProperty(ref _imageUrl, value);
        }

        /// <summary>
        /// -1 when the list or current document is null or the document is not in the list.
        /// CurrentDocumentFormatted then shows position 0.
        /// </summary>
        private int Index => this.Documents != null && this.CurrentDocument != null ? this.Documents.IndexOf(CurrentDocument) : -1;
        private int DocumentsCount => this.Documents?.Count ?? -1;
        private RevisionItem _revisionItem;

        public bool IsRevisionsShown { get; set; }
        private bool _canShowRevisions;
        /// <summary>
        /// Resolved from the IoC container when the object is built, not injected through the
        /// constructor.
        /// </summary>
        private readonly IMvxTextProvider _mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        /// <summary>
        /// Raising CanExecuteChanged lets controls bound to ShowRevisions re-check it after Prepare
        /// sets this flag.
        /// </summary>
        public bool CanShowRevisions
        {
            get
            {
                return _canShowRevisions;
            }
            set
            {
                SetProperty(ref _canShowRevisions, value);
                ShowRevisions.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Index is zero-based, so the second of five documents is formatted with the values 2 and
        /// 5.
        /// </summary>
        public string CurrentDocumentFormatted => string.Format(Localize("selectphoto_currentpageformat"), this.Index + 1, this.DocumentsCount);

        private int _currentPage = 1;
        private string _imageUrl;

        public ICommand DisplayNextDocument
        {
            get
            {
                // Index + 1 is not range-checked here; DisplayDocument's predicate decides whether
                // the step is allowed.
                _displayNextDocument ??= new MvxCommand(() => this.DisplayDocument.Execute(this.Index + 1));
                return _displayNextDocument;
            }
        }

        public ICommand DisplayPreviousDocument
        {
            get
            {
                _displayPreviousDocument ??= new MvxCommand(() => this.DisplayDocument.Execute(this.Index - 1));
                return _displayPreviousDocument;
            }
        }

        public ICommand DisplayDocument
        {
            get
            {
                // Created lazily once, with CanDisplayDocument as its can-execute check.
                _displayDocument ??= new MvxAsyncCommand<int>(HandleDisplayDocument, this.CanDisplayDocument);
                return _displayDocument;
            }
        }
        public ICommand ShareCommand
        {
            get
            {
                // Only publishes the current document and the originating view; subscribers do the
                // actual sharing.
                _shareCommand ??= new MvxCommand<object>(originatingView =>
                {
                    _messenger.Publish(new LinkedDocumentActionMessage(originatingView)
                    {
                        LinkedDocument = this.CurrentDocument,
                        Action = LinkedDocumentAction.Share
                    });
                });

                return _shareCommand;
            }
        }

        private ICommand _displayNextDocument;
        private ICommand _displayPreviousDocument;
        private ICommand _displayDocument;
        private ICommand _shareCommand;

        public IMvxCommand ShowRevisions
        {
            get
            {
                // IsRevisionsShown is set before the popover opens, so repeated taps do not open a
                // second one. This class does not clear it. The document and project timezone go
                // to the popover in serialized form. Whether it can run depends on
                // CanShowRevisions.
                return _showRevisions ??= new MvxCommand<object>(originatingView =>
                {
                    if (CurrentDocument?.Document == null || IsRevisionsShown)
                        return;

                    IsRevisionsShown = true;

                    var nav = new
                    {
                        document = CurrentDocument.Document.Serialize(),
                        projectTimezone = _projectTimezone.Serialize()
                    };

                    ShowPopoverViewModel<DocumentRevisionsViewModel>(originatingView, parameterValuesObject: nav);
                }, originatingView => CanShowRevisions);
            }
        }

        public IMvxCommand OpenDocumentCommand
        {
            get
            {
                // Publishes an Open action for the current document, with the sender passed
                // through to the message.
                return _openDocumentCommand ??= new MvxCommand<object>((object sender) =>
                {
                    _messenger.Publish(new LinkedDocumentActionMessage(sender)
                    {
                        LinkedDocument = this.CurrentDocument,
                        Action = LinkedDocumentAction.Open
                    });
                });
            }
        }

        private IMvxCommand _showRevisions;
        private IMvxCommand _openDocumentCommand;

        public DocumentPreviewViewModel(
            IDocumentService documentService,
            IDailyReportService dailyReportService,
            ILannoDorFileDownloadCache downloadCacheService,
            IDocumentDownloadService documentDownloadService,
            IProjectService projectService)
        {
            this._documentService = documentService;
            this._downloadCacheService = downloadCacheService;
            this._documentDownloadService = documentDownloadService;
            this._projectService = projectService;

            // Any change of CurrentDocument raises every property, so ImageUrl, OpenText,
            // RevisionItem-derived text and the position text all refresh together.
            this.Observe(this.ObservePropertyChanged(nameof(this.CurrentDocument)), _ => this.RaiseAllPropertiesChanged());
        }

        public override void Prepare(DocumentPreviewNavModel parameter)
        {
            this.Documents = parameter.Documents;
            CurrentDocument = parameter.CurrentDocument;
            // Revisions are offered only when the project role can see all revisions and the
            // preview is not read-only.
            this.CanShowRevisions =
                parameter.ProjectRole.CanSeeAllRevisions() &&
                !parameter.IsReadOnly;
            _projectTimezone = parameter.ProjectTimezone;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // _projectUsers must be loaded before LoadVersionSet, because LoadVersionSet looks up
            // the uploader in that array.
            this.ImageUrl = await GetPageThumbnail(this.CurrentDocument, this.CurrentPage, 0);
            Guid projectId = this.CurrentDocument.Document.ProjectId;
            this._projectUsers = (await this._projectService.GetUsers(projectId, false, true, true)).ToArray();
            await LoadVersionSet(this.CurrentDocument.ProjectDocumentId);
        }

        private async Task LoadVersionSet(Guid documentId)
        {
            // Returns with RevisionItem left as it was when the document is not set to show
            // revisions.
            if (!CurrentDocument.ShowRevision)
            {
                return;
            }

            // Revisions are fetched for the current document's id, and then the one whose Id
            // equals the requested id is picked. If none matches, RevisionItem stays unchanged.
            var documents = await this._documentService.GetRevisionsForDocument(this.CurrentDocument.ProjectDocumentId);
            LannoDor.Client.Entities.Document document = documents.Safe().FirstOrDefault(d => d.Id == documentId);

            if (document == null)
                return;

            // When no project user matches the uploader, FirstOrFormerUser is given the uploader
            // id, or its default when missing.
            LannoDor.Database.Entities.User uploadedBy = this._projectUsers.FirstOrFormerUser(u => u.UserId == document.UploadedBy, document.UploadedBy.GetValueOrDefault());
            string by = _mvxTextProvider.GetText("by");
            var dateConverter = new DateConverter();
            // The version date is moved to local time and formatted with the "docRevisionFormat"
            // parameter. The result is stored as UploadedOnFormatted even though it comes from
            // VersionDate.
            DateTimeOffset dt = document.VersionDate.ToLocalTime();
            string versionDateFormatted = dateConverter.Convert(dt, typeof(string), "docRevisionFormat", System.Globalization.CultureInfo.CurrentCulture) as string;

            var revision = new RevisionItem
            {
                RevisionName = DocumentHelper.GetDisplayableRevisionName(document.RevisionName, false),

                VersionName = document.VersionName,
                VersionDate = document.VersionDate,
                UploadedOn = document.UploadedOn,
                By = by,
                UploadedBy = uploadedBy?.FullName,
                UploadedOnFormatted = versionDateFormatted,
                IsCurrentRevision = document.IsCurrentRevision
            };

            this.RevisionItem = revision;

        }

        private async Task HandleDisplayDocument(int index)
        {
            // Saving first publishes pending changes of the outgoing document before
            // CurrentDocument points at the next one.
            Save();

            this.CurrentDocument = this.Documents[index];
            await this.LoadDocument(this.CurrentDocument.ProjectDocumentId, 1, resetImageUrl: true, skipUpdateSurroundings: true).Safe();
        }

        public async Task LoadDocument(Guid documentId, int page = 1, bool resetImageUrl = false, bool shouldResetZoomScale = false, bool isFirstLaunch = false, bool skipUpdateSurroundings = false)
        {
            // May be null when the service returns no document with that id. RefreshLinkedDocument
            // receives it as it is.
            this._selectedRevision =
                (await _documentService.GetDocuments(new Guid[] { documentId }, null, true))
                .FirstOrDefault(d => d.Id == documentId);

            CurrentDocument.ProjectDocumentId = documentId;
            CurrentDocument.RefreshLinkedDocument(_selectedRevision);

            // Every load restarts at the given page and then rebuilds the thumbnail and version
            // details for the new id, before raising all properties.
            this.CurrentPage = page;
            this.ImageUrl = await GetPageThumbnail(this.CurrentDocument, CurrentPage, 0);
            await LoadVersionSet(documentId);
            await this.RaiseAllPropertiesChanged();
        }

        private async Task<string> GetPageThumbnail(IDocumentViewModel documentViewModel, int page, int size)
        {
            // Checks CurrentDocument rather than the passed view model. It returns null for
            // unsupported or already downloaded documents, whose image the ImageUrl getter
            // supplies.
            if (!this.CurrentDocument.IsViewerSupported || this.CurrentDocument.IsDownloaded)
            {
                return null;
            }

            string thumbnailUrl = documentViewModel.GetThumbnailUrl(page, size);
            this.Logger.Info("Get Page Thumbnail, thumbnail url : " + PiiSanitizer.SanitizeUrl(thumbnailUrl));

            // The thumbnail URL is fetched through the download cache, and the value returned by
            // the cache is what becomes ImageUrl. Both URLs are logged only after PiiSanitizer
            // processing.
            string downloadUrl = await this._downloadCacheService.GetOrDownloadTile(new Uri(thumbnailUrl));
            this.Logger.Info("Get Page Thumbnail, download url : " + PiiSanitizer.SanitizeUrl(downloadUrl));

            return downloadUrl;
        }

        private void Save()
        {
            // Publishes an Update only when the current document reports changes. It runs on every
            // document switch and on close.
            if (this.CurrentDocument.HasChanges)
            {
                _messenger.Publish(new LinkedDocumentActionMessage(this)
                {
                    LinkedDocument = this.CurrentDocument,
                    Action = LinkedDocumentAction.Update
                });
            }
        }

        public override void Close(string context = null)
        {
            // Pending changes are published before the base close runs.
            Save();

            base.Close(context);
        }
    }
}
