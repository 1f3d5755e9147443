/*
 * Wraps one workflow file as a list item, exposing its ids, author and dates, plus commands to
 * open a menu popover, share ("open with"), download to a chosen place and delete a cached copy.
 * MoreInfo stores the view that raised the menu, and FileOpenWith later uses it as the anchor of
 * the share popover; until the menu has been shown that anchor is null. FileOpenWith downloads
 * into a share-cache folder keyed by the file Id only when no copy is there yet. DeleteFile
 * removes the copy in that same folder and publishes DeleteFileMessage only if the delete
 * succeeded.
 */
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Services.Entities;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages.Files;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.ViewModels.Files.Popovers;

namespace LannoDor.Core.ViewModels.Workflows.Entities;

public class WorkflowFileViewModel : BaseSelectableFileViewModel<WorkflowFile>, IFileViewModel
{
    /// <summary>
    /// Static fields are resolved once for the type, while the instance fields below are resolved
    /// per item; with no IoC provider, the `?.` leaves any of them null.
    /// </summary>
    private static readonly IFileManager _fileManager = Mvx.IoCProvider?.Resolve<IFileManager>();
    private readonly IMvxMessenger _messenger = Mvx.IoCProvider?.Resolve<IMvxMessenger>();
    private readonly ILannoDorFileDownloadCache _downloadCacheService = Mvx.IoCProvider?.Resolve<ILannoDorFileDownloadCache>();
    private readonly IAttachmentService _attachmentService = Mvx.IoCProvider?.Resolve<IAttachmentService>();
    private readonly ILoadingOverlay _loadingOverlay = Mvx.IoCProvider?.Resolve<ILoadingOverlay>();
    private static readonly IMvxNavigationService _navigationService = Mvx.IoCProvider?.Resolve<IMvxNavigationService>();
    /// <summary>
    /// Set by MoreInfo and handed to the share popover hint as its origin.
    /// </summary>
    private object _originatingView;    
    
    private readonly User[] _users;

    public Guid Id => _source.Id;

    public Guid ProjectId => _source.ProjectId;
    public Guid CreatedById => _source.UserCreatedId;
    public Guid ModifiedBy => _source.UserModifiedId;
    public DateTimeOffset CreatedOn => _source.DateCreated;
    public DateTimeOffset ModifiedOn => _source.DateModified;

    public ICommand MoreInfoCommand { get; set; }
    public override DateTimeOffset? UploadedOn => _source.DateCreated;

    /// <summary>
    /// Shows the creation time converted to local time in the short time pattern ("t") of the
    /// current language; a creator missing from _users yields a null name, which string.Format
    /// renders as empty text.
    /// </summary>
    public string CreatedDateAndBy => string.Format(Localize("workflow_history_created_date_and_by"), _source.DateCreated.ToLocalTime().ToString("t", TextProvider.CurrentLanguage), CreatedBy?.FullName);
    /// <summary>
    /// Linear search of the users passed to the constructor; returns null when no user has a
    /// matching id.
    /// </summary>
    private User CreatedBy => _users.FirstOrDefault(u => u.UserId == CreatedById);

    public WorkflowFileViewModel(WorkflowFile source, User[] users) : base(source)
    {
        _source = source;
        _users = users;        
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        // These run after base.InitCommands, so they overwrite any values the base call gave the
        // OpenWith, Download and DeleteFile commands.
        MoreInfoCommand = CommandFactory.CreateCommand<object>(MoreInfo);
        OpenWithCommand = CommandFactory.CreateAsyncCommand(FileOpenWith);
        DownloadCommand = CommandFactory.CreateAsyncCommand(DownloadFile);
        DeleteFileCommand = CommandFactory.CreateCommand(DeleteFile);
    }

    private void MoreInfo(object sender)
    {
        _originatingView = sender;
        this.ShowPopoverViewModel<FilesMenuViewModel>(sender);
    }
    
    private async Task FileOpenWith()
    {
        // The per-file cache path is used as a folder that holds the file under its own name.
        var targetPath = _downloadCacheService.GetShareCacheTempFileName(_source.Id.ToString());
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }
        // GetFileName drops any directory part of the stored name, so "docs/plan.pdf" becomes
        // "plan.pdf" inside the cache folder.
        var targetFilename = Path.Combine(targetPath, Path.GetFileName(_source.Filename) ?? string.Empty);
        // The folder is given exactly one trailing separator, so a sibling such as "cache/abcd"
        // cannot pass a prefix test meant for "cache/abc".
        var basePrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath)) + Path.DirectorySeparatorChar;
        // If the resolved file path lies outside the cache folder (for example a name of ".."),
        // the method stops without downloading or sharing.
        if (!Path.GetFullPath(targetFilename).StartsWith(basePrefix, StringComparison.Ordinal))
        {
            return;
        }
        // An existing cached copy is reused, skipping the download and the overlay.
        if (!File.Exists(targetFilename))
        {
            // Disposing the overlay handle hides it when the block ends, whether the download
            // succeeded or failed.
            using (_loadingOverlay.Show(true, true, Localize("progress_loading")))
            {
                // On failure, the handler given to Safe removes the partial file and clears
                // targetFilename, which the check below reads.
                await _attachmentService.DownloadAttachment(_source.Id, ProjectId, targetFilename).Safe("Unable to download attachment " + _source.Filename, _ =>
                {
                    File.Delete(targetFilename);
                    targetFilename = string.Empty;
                });
            }
        }

        // A failed download removed any partial file, and nothing is shared.
        if (string.IsNullOrEmpty(targetFilename))
            return;

        var param = new ShowShareFilePopoverViewModelHint(_originatingView, targetFilename, _source.Filename, FileType.Any);
        await _navigationService.ChangePresentation(param);
    }
    
    private async Task DownloadFile()
    {        
        // The file manager chooses the destination and passes it to this callback, so the download
        // and overlay happen only once a target exists.
        await _fileManager.DownloadFileTo(_source.Filename, async target =>
        {
            using (_loadingOverlay.Show(true, true, Localize("progress_loading")))
            {
                await _attachmentService.DownloadAttachment(_source.Id, ProjectId, _source.Filename, target).Safe("Unable to download attachment " + _source.Filename);
            }
        });                   
    }

    private void DeleteFile()
    {
        // Deletes from the same Id-based share cache folder FileOpenWith writes to.
        var target = Path.Combine(_downloadCacheService.GetShareCacheTempFileName(_source.Id.ToString()), Path.GetFileName(_source.Filename) ?? string.Empty);
        // Removes only the locally cached copy; the message is sent only when DeleteFile reports
        // success, with this item as both sender and subject.
        var success = _fileManager.DeleteFile(target);
        if (success)
        {
            _messenger.Publish(new DeleteFileMessage(this, this));
        }
    }
}
