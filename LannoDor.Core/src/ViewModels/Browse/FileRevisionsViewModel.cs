/*
 * Shows the revision history of one document and lets the user save or open any revision. Prepare
 * reads the document from the navigation parameter. Initialize then subscribes to download and
 * open-with messages, loads the revisions, the project users and the project, and turns each
 * revision into a RevisionItemViewModel with a formatted upload line. The message handlers either
 * reuse a revision's downloaded file or fetch it through the document service, and opening goes
 * through a per-document cache folder. Prepare must run before Initialize, which reads the
 * document's Id and ProjectId.
 */
using Extensions;
using Models.Navigation;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Document = LannoDor.Client.Entities.Document;

namespace LannoDor.Core.ViewModels.Browse;

public class FileRevisionsViewModel(IDocumentDownloadService documentDownloadService, ILannoDorFileDownloadCache documentDownloadCache, IDocumentService documentService, IProjectService projectService, IFileManager fileManager) : BaseViewModel<Document>
{
    private readonly IDocumentDownloadService _documentDownloadService = documentDownloadService;
    private readonly ILannoDorFileDownloadCache _documentDownloadCache = documentDownloadCache;
    private readonly IDocumentService _documentService = documentService;
    private readonly IProjectService _projectService = projectService;
    private readonly IFileManager _fileManager = fileManager;

    /// <summary>
    /// Holds the handle from the latest open-with call; assigning a new one disposes the previous
    /// handle, and the holder itself is disposed along with Subscriptions.
    /// </summary>
    private readonly SerialDisposable _openWithDisposable = new();
    private IEnumerable<User> _projectUsers;
    private Project _project;

    private ObservableList<RevisionItemViewModel> _revisions = [];

    public ObservableList<RevisionItemViewModel> Revisions
    {
        get => _revisions;
        set => SetProperty(ref _revisions, value);
    }

    /// <summary>
    /// Recomputed on every read: for 3 revisions it is "3", a space, then the plural text
    /// LocalizePlural gives for 3. Nothing raises a change for it when the list changes, so
    /// Initialize raises it by hand after filling the list.
    /// </summary>
    public string RevisionsCountText
    {
        get
        {
            var resultCount = $"{Revisions.Count}";
            var fileText = LocalizePlural("file_revision_text", Revisions.Count);
            return $"{resultCount} {fileText}";
        }
    }

    private Document _document;
    public Document Document => _document;

    public override void Prepare(LegacyNavigationModel parameter)
    {
        _document = parameter.Get("document", d => d.Deserialize<Document>());
    }

    public async override Task Initialize()
    {
        await base.Initialize();

        // Handlers are started fire-and-forget so the messenger callback does not wait on
        // downloads; both subscriptions end when Subscriptions is disposed.
        _messenger.Subscribe<DocumentDownloadMessage>(message => FileRevisionDownload(message).FireAndForget()).DisposeWith(Subscriptions);
        _messenger.Subscribe<DocumentOpenWithMessage>(message => FileRevisionOpenWith(message).FireAndForget()).DisposeWith(Subscriptions);
        _openWithDisposable.DisposeWith(Subscriptions);

        var documentRevisions = (await _documentService.GetRevisionsForDocument(_document.Id)).Safe().ToArray();
        // Users and project are loaded before the loop because every item needs the uploader's
        // name and the project's time zone.
        _projectUsers = (await _projectService.GetUsers(_document.ProjectId, false, false)).ToArray();
        _project = await _projectService.GetSimpleProject(_document.ProjectId);

        var revisions = new List<RevisionItemViewModel>();

        var dateConverter = new Converters.DateConverter();
        string by = TextProvider.GetText("by");

        foreach (var revision in documentRevisions)
        {
            // A missing uploader id is passed as its type's default value; if no user comes back,
            // the text after "by" is left empty.
            var uploadedBy = _projectUsers.FirstOrFormerUser(u => u.UserId == revision.UploadedBy, revision.UploadedBy.GetValueOrDefault());
            // The version date is moved into the project's time zone and then into device local
            // time before being formatted with the docRevisionFormat pattern.
            var uploadedOn = revision.VersionDate.ToTimezone(_project.Timezone).ToLocalTime();
            var uploadedOnFormatted = dateConverter.Convert(
                uploadedOn,
                typeof(string),
                "docRevisionFormat",
                System.Globalization.CultureInfo.CurrentCulture) as string;

            var fileRevision = new RevisionItemViewModel()
            {
                Document = revision,
                UploadedDateAndBy = $"{uploadedOnFormatted} {by} {uploadedBy?.FullName}"
            };

            revisions.Add(fileRevision);
        }

        // Items are built in a separate list and added in one call, then the count text is
        // refreshed.
        Revisions.AddRange(revisions);
        await RaisePropertyChanged(nameof(RevisionsCountText));
    }

    /// <summary>
    /// The file manager chooses a destination for the original file name and hands over a stream to
    /// fill. An available revision is copied from its downloaded file, and nothing is written if
    /// that path no longer exists. Otherwise the document service streams the revision while a
    /// progress indicator is shown.
    /// </summary>
    private async Task FileRevisionDownload(DocumentDownloadMessage message)
    {
        await _fileManager.DownloadFileTo(message.Document.OriginalFileName, async target =>
        {
            if (message.Document.DownloadStatus == DownloadStatus.Available)
            {
                var path = _documentDownloadService.GetFilePath(message.Document);
                if (File.Exists(path))
                {
                    await using var stream = File.OpenRead(path);
                    await stream.CopyToAsync(target);
                }
            }
            else
            {
                using (Progress())
                {
                    await _documentService.DownloadDocument(message.Document, target).Safe($"Unable to download document {message.Document.Id}");
                }
            }
        });
    }

    /// <summary>
    /// Resolves a local file for the revision and passes it to the file manager's open-with
    /// together with the message origin.
    /// </summary>
    private async Task FileRevisionOpenWith(DocumentOpenWithMessage message)
    {
        var targetFilename = string.Empty;

        if (message.Document.DownloadStatus == DownloadStatus.Available)
        {
            // A downloaded revision is opened from the path the download service reports for it.
            targetFilename = _documentDownloadService.GetFilePath(message.Document);
        }
        else
        {
            // Each document id gets its own share-cache folder, created on first use, and the file
            // keeps its original name inside that folder.
            var targetPath = _documentDownloadCache.GetShareCacheTempFileName(message.Document.Id.ToString());
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            targetFilename = GetPathInFolder(targetPath, message.Document.OriginalFileName);

            // A file left by an earlier open of this revision is reused without downloading it
            // again.
            if (!File.Exists(targetFilename))
            {
                using (Progress())
                {
                    // An incomplete file is removed so it is neither opened nor reused later.
                    await _documentService.DownloadDocument(message.Document, targetFilename).Safe($"Unable to download document {message.Document.Id}", _ =>
                    {
                        File.Delete(targetFilename);
                        targetFilename = string.Empty;
                    });
                }
            }
        }

        // An empty name here means the download's failure callback cleared it, so nothing is
        // opened.
        if (string.IsNullOrEmpty(targetFilename))
            return;

        _openWithDisposable.Disposable = _fileManager.OpenWith(targetFilename, message.Origin);
    }

    /// <summary>
    /// Builds the path of fileName directly inside folder and throws InvalidOperationException if
    /// it cannot. Only the last path segment is kept, so folder /cache/42 with "sub/a.pdf" gives
    /// /cache/42/a.pdf. A name like ".." resolves to /cache and fails the prefix check. An empty
    /// name, or one that resolves to the folder itself, is rejected as well. The added trailing
    /// separator keeps a sibling such as /cache/420 from passing the prefix test.
    /// </summary>
    private static string GetPathInFolder(string folder, string fileName)
    {
        var name = Path.GetFileName(fileName);
        var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullFolder, name ?? string.Empty));
        if (string.IsNullOrEmpty(name) || !fullPath.StartsWith(fullFolder, StringComparison.Ordinal) || fullPath.Length == fullFolder.Length)
        {
            throw new InvalidOperationException($"Invalid file name '{fileName}'");
        }

        return fullPath;
    }
}
