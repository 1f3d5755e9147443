/*
 * Provides a list of attachments for a project with add, download, open-with, delete and
 * multi-select. Add filters the picked files by size and extension, warns about rejected ones and
 * hands the rest to SaveFiles; deletion and saving are left to subclasses. Download and open-with
 * can only run while connected, and ConnectivityChanged refreshes them on every file item.
 * Open-with downloads into a per-file cache folder once and keeps the current open handle in a
 * SerialDisposable that is released with the view model. The generic subclass adds navigation
 * parameters and returns a result through the messenger.
 */
using LannoDor.Client.Entities.Shared;
using LannoDor.Core.PlatformIntegrations;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using System;
using System.Linq;
using LannoDor.Core.Helpers;
using LannoDor.Core.Extensions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Core.Interfaces;
using LannoDor.Settings;
using LannoDor.Database.Entities;
using System.IO;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.ViewModels.Workflows.Modals;
using LannoDor.Core.Services.Entities;
using MvvmCross.Navigation;
using LannoDor.Core.Messages;
using LannoDor.Core.Navigation;
using LannoDor.Core.MvxFix;

namespace LannoDor.Core.ViewModels.Files;

public abstract class SelectFileViewModel<T, TParameter, TResult> : SelectFileViewModel<T>, LannoDor.Core.MvxFix.IMvxViewModel<TParameter, NavigationResult<TResult>> where T : LannoDor.Client.Entities.Shared.File
{
    public SelectFileViewModel(IFileManager fileManager, ILannoDorFileDownloadCache downloadCache, IAttachmentService attachmentService)
        : base(fileManager, downloadCache, attachmentService)
    {
    }

    public virtual void Prepare(TParameter parameter)
    {
    }

    /// <summary>
    /// Closes the view first, then publishes the result with this view model as the sender.
    /// </summary>
    protected async Task CloseModal(TResult result)
    {
        await NavigationService.Close(this);
        _messenger.Publish(new NavigationResultMessage<TResult>(this)
        {
            NavigationResult = result
        });
    }
}

public abstract class SelectFileViewModel<T> : BaseViewModel where T : LannoDor.Client.Entities.Shared.File
{
    protected abstract Guid ProjectId { get; }

    public ObservableList<BaseSelectableFileViewModel<T>> Files { get; } = new();

    private bool _isSelectMode;
    private readonly IFileManager _fileManager;
    private readonly IAttachmentService _attachmentService;
    private readonly ILannoDorFileDownloadCache _downloadCache;

    protected abstract Task SaveFiles(SelectFileResult[] files);
    protected abstract Task DeleteFiles();

    /// <summary>
    /// Assigning a new handle disposes the previous one, so only the most recent open-with stays
    /// alive.
    /// </summary>
    private readonly SerialDisposable _openWithDisposable = new();

    public bool IsSelectMode
    {
        get => _isSelectMode;
        set
        {
            // The three derived flags are re-raised only when the mode actually changes.
            if (SetProperty(ref _isSelectMode, value))
            {
                RaisePropertyChanged(nameof(HideSelectModeButtons));
                RaisePropertyChanged(nameof(HideViewModeButtons));
                RaisePropertyChanged(nameof(HideSelectModeToggle));
            }
        }
    }

    public bool HideSelectModeButtons
    {
        get => !IsSelectMode;
    }

    public bool HideViewModeButtons
    {
        get => IsSelectMode;
    }

    public bool HideSelectModeToggle
    {
        get => IsSelectMode;
    }

    public ICommand AddCommand { get; private set; }
    public ICommand DeleteCommand { get; private set; }
    public ICommand OpenWithCommand { get; private set; }
    public ICommand DownloadCommand { get; private set; }
    public ICommand ActivateSelectModeCommand { get; private set; }
    public ICommand SelectedCommand { get; private set; }
    public ICommand CancelCommand { get; private set; }

    public SelectFileViewModel(IFileManager fileManager, ILannoDorFileDownloadCache downloadCache, IAttachmentService attachmentService)
    {
        _fileManager = fileManager;
        _downloadCache = downloadCache;
        _attachmentService = attachmentService;
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // Ties the open-with handle to the view model's lifetime.
        _openWithDisposable.DisposeWith(Subscriptions);
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        AddCommand = CommandFactory.CreateAsyncCommand(Add);
        DeleteCommand = CommandFactory.CreateAsyncCommand(DeleteFiles);
        // Download and open-with are disabled while offline.
        DownloadCommand = CommandFactory.CreateAsyncCommand<T>(Download, f => IsConnected);
        OpenWithCommand = CommandFactory.CreateAsyncCommand<(T, object)>(async o =>
        {
            await OpenWith(o.Item1, o.Item2);
        }, a => IsConnected);
        ActivateSelectModeCommand = CommandFactory.CreateCommand(() => SetSelectMode(true));
        SelectedCommand = CommandFactory.CreateCommand<BaseSelectableFileViewModel<T>>(Select);
        CancelCommand = CommandFactory.CreateCommand(() => SetSelectMode(false));
    }

    public override void ConnectivityChanged(object sender, bool isConnected)
    {
        base.ConnectivityChanged(sender, isConnected);
        DownloadCommand.RaiseCanExecuteChanged();
        OpenWithCommand.RaiseCanExecuteChanged();
        // Each file item has its own copies of these commands, so each one is refreshed too.
        Files.Do(f =>
        {
            f.DownloadCommand.RaiseCanExecuteChanged();
            f.OpenWithCommand.RaiseCanExecuteChanged();
        });
    }

    private async Task Add()
    {
        var files = await _fileManager.SelectFiles(Constants.Attachment.Filter, true);

        // A null selection means the picker returned nothing, so nothing is saved.
        if (files == null)
        {
            return;
        }

        // Rejects a file if it exceeds the maximum size or if its extension, compared without
        // case, is not supported.
        var excludedFiles = files.Where(f =>
            f.Size > Constants.Attachment.MaxSize ||
            !Constants.Attachment.SupportedExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        if (excludedFiles.Any())
        {
            files = files.Except(excludedFiles).ToArray();
            ShowNotUploadedWarning(excludedFiles);
        }

        // Stops when every picked file was rejected.
        if (files.None())
        {
            return;
        }

        // The pending upload is started without waiting, so SaveFiles runs right away.
        _attachmentService.UploadPendings().FireAndForget();

        await SaveFiles(files);
    }

    private async Task Download(T file)
    {
        // The file manager picks the destination, and the callback downloads into it behind a
        // progress indicator; errors are handled by Safe with the given message.
        await _fileManager.DownloadFileTo(file.Filename, async target =>
        {
            using (Progress(true, true, "progress_loading"))
            {
                await _attachmentService.DownloadAttachment(file.Id, ProjectId, file.Filename, target)
                    .Safe($"Unable to download attachment {file.Filename}");
            }
        });
    }

    private async Task OpenWith(T file, object origin)
    {
        // Each file id gets its own cache folder, which is created if it is missing.
        var targetPath = _downloadCache.GetShareCacheTempFileName(file.Id.ToString());

        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        // Ends the base path with exactly one separator, so the prefix check below only matches
        // paths inside this folder.
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath)) + Path.DirectorySeparatorChar;
        // GetFileName drops any folders in the stored name; for example, "docs/a.pdf" becomes
        // basePath plus "a.pdf".
        var targetFilename = Path.GetFullPath(Path.Combine(basePath, Path.GetFileName(file.Filename) ?? string.Empty));

        // Stops when the result leaves the folder or when the name is empty: an empty name makes
        // Combine return basePath, so the lengths are equal.
        if (!targetFilename.StartsWith(basePath, StringComparison.Ordinal) || targetFilename.Length == basePath.Length)
        {
            return;
        }

        // A file already in the cache is reused without downloading it again.
        if (!System.IO.File.Exists(targetFilename))
        {
            using (Progress(true, true, "progress_loading"))
            {
                // A failed download removes any partial file, and nothing is opened.
                await _attachmentService.DownloadAttachment(file.Id, ProjectId, targetFilename)
                    .Safe($"Unable to download attachment {file.Filename}", _ =>
                    {
                        System.IO.File.Delete(targetFilename);
                        targetFilename = string.Empty;
                    });
            }
        }

        // Empty here only after a failed download.
        if (string.IsNullOrEmpty(targetFilename))
            return;

        _openWithDisposable.Disposable = _fileManager.OpenWith(targetFilename, origin);
    }

    private void ShowNotUploadedWarning(SelectFileResult[] excludedFiles)
    {
        // The title's plural form follows the number of rejected files.
        var errorTitle = LocalizePlural("issue_file_not_uploaded_title", excludedFiles.Length);
        var errorDetails = excludedFiles
            .Take(5)
            .Select(f => $"{f.Filename} ({FileSizeHelper.SizeSuffixFromBytes(f.Size)})")
            .ToList();

        // Lists at most five files; for example, with 8 rejected files, 5 are named and one extra
        // entry reports 3 more.
        if (excludedFiles.Length > 5)
        {
            var moreCount = excludedFiles.Length - 5;
            var errorMore = LocalizePlural("issue_file_not_uploaded_more", moreCount);
            errorDetails.Add(string.Format(errorMore, moreCount));
        }

        ShowViewModel<WorkflowFileUploadErrorViewModel, WorkflowFileUploadErrorViewModel.Params>(new WorkflowFileUploadErrorViewModel.Params
        {
            ErrorTitle = string.Format(errorTitle, excludedFiles.Length),
            ErrorMessage = Localize("issue_file_not_uploaded_message"),
            ErrorDetails = string.Join(", ", errorDetails)
        });
    }

    /// <summary>
    /// Leaving select mode clears the selection on every file; entering it keeps any existing
    /// selection.
    /// </summary>
    protected void SetSelectMode(bool isSelectMode)
    {
        foreach (var file in Files)
        {
            file.InSelectMode = isSelectMode;
            if (!isSelectMode)
            {
                file.Selected = false;
            }
        }

        IsSelectMode = isSelectMode;
    }

    private void Select(BaseSelectableFileViewModel<T> item)
    {
        // Taps are ignored outside select mode.
        if (!IsSelectMode)
        {
            return;
        }

        item.Toggle();
    }
}
