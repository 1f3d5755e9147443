// Stands for the platform's IFileManager: file access on the local disk; the file picker hands
// back the files queued with Pick (none queued: the user cancelled); downloads are saved in the
// external data folder's Downloads; "Open with" is recorded.
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Platform;

public class FileManager : IFileManager
{
    private readonly Queue<string[]> _picks = new();
    private readonly string _downloadFolder;

    public FileManager(IStorageLocationService storageLocationService)
    {
        _downloadFolder = Path.Combine(storageLocationService.GetExternalDataPath(), "Downloads");
    }

    public List<string> OpenedWith { get; } = new();

    /// <summary>Queues the files the user picks at the next file (or photo) picker.</summary>
    public void Pick(params string[] paths)
    {
        lock (_picks) _picks.Enqueue(paths);
    }

    protected string[] NextPick()
    {
        lock (_picks) return _picks.Count > 0 ? _picks.Dequeue() : Array.Empty<string>();
    }

    public Task<SelectFileResult[]> SelectFiles(string filter = null, bool multiselect = true)
    {
        var paths = NextPick();
        if (!multiselect) paths = paths.Take(1).ToArray();
        return Task.FromResult(paths.Select(p => new SelectFileResult
        {
            Filename = Path.GetFileName(p),
            FullPath = Path.GetFullPath(p),
            Extension = Path.GetExtension(p),
            Size = new FileInfo(p).Length,
        }).ToArray());
    }

    public bool FileExists(string path) => File.Exists(path);

    public void SaveFile(string path, byte[] data)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, data);
    }

    public async Task CopyFile(string source, string destination)
    {
        var folder = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        await using var input = File.OpenRead(source);
        await using var output = File.Create(destination);
        await input.CopyToAsync(output);
    }

    public bool DeleteFile(string path)
    {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    public async Task DownloadFileTo(string filename, Func<Stream, Task> contentProvider)
    {
        Directory.CreateDirectory(_downloadFolder);
        await using var stream = File.Create(Path.Combine(_downloadFolder, Path.GetFileName(filename)));
        await contentProvider(stream);
    }

    public IDisposable OpenWith(string path, object originatingView = null)
    {
        lock (OpenedWith) OpenedWith.Add(path);
        return new Closed();
    }

    private sealed class Closed : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
