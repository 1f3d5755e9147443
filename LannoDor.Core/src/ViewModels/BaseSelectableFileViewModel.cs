/*
 * Wraps a file entity for a selectable list: name and size come straight from the wrapped source,
 * while subclasses supply the upload date and the download, open-with and delete commands.
 */
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Shared;
using File = LannoDor.Client.Entities.Shared.File;
using LannoDor.Core.ViewModels.Files.Popovers;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels;

public abstract class BaseSelectableFileViewModel<T> : Browse.SelectableItemViewModel, IFilesMenuCallerViewModel, IMvxViewModel where T : File
{
    private bool _inSelectMode;

    public abstract DateTimeOffset? UploadedOn { get; }

    public bool InSelectMode
    {
        get { return _inSelectMode; }
        set
        {
            // Selectable mirrors InSelectMode, so its change notification is raised only when the
            // value actually changes.
            if (SetProperty(ref _inSelectMode, value))
            {
                RaisePropertyChanged(nameof(Selectable));
            }
        }
    }

    public bool Selectable => InSelectMode;

    public string Name => _source.Filename;

    public long Size => _source.Size;
    public ICommand DownloadCommand { get; protected set; }
    public ICommand OpenWithCommand { get; protected set; }
    public ICommand DeleteFileCommand { get; protected set; }

    protected T _source;

    protected BaseSelectableFileViewModel(T source)
    {
        _source = source;
    }

    /// <summary>
    /// Returns the entity passed to the constructor.
    /// </summary>
    public T ToFile() => _source;
}
