// Stands for the platform's IDeviceInfo: a desktop ("WPF", the desktop host's platform name) with
// the SQLite full-text version that the bundled SQLite offers. What would leave the app (opening a
// URL, mail, printing, the clipboard, saving a file elsewhere) is recorded; files saved "as" go
// into the external data folder's Saved folder.
using LannoDor.Client.Entities;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using IDeviceInfo = LannoDor.Core.Services.IDeviceInfo;
using LannoDor.Core.Services.Entities;
using LannoDor.Database.Entities;

namespace LannoDor.Platform;

public class DeviceInfo : IDeviceInfo
{
    private readonly IStorageLocationService _storageLocationService;

    public DeviceInfo(IStorageLocationService storageLocationService)
    {
        _storageLocationService = storageLocationService;
    }

    /// <summary>Every request that would leave the app, in order: ("OpenUrl", url), ("ComposeMail", subject), ...</summary>
    public List<(string Action, string Argument)> Requests { get; } = new();

    public string Clipboard { get; private set; }

    public bool IsClosed { get; private set; }

    private void Record(string action, string argument)
    {
        lock (Requests) Requests.Add((action, argument));
    }

    public double TileSize => 256;
    public float AnnotationHandleScale => 1f;
    public string Platform => "WPF";
    public string ApplicationName => "LannoDor";
    public string AppVersion => typeof(LannoDor.Core.Services.IDeviceInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public string OSVersion => Environment.OSVersion.Version.ToString();
    public FormFactor FormFactor => FormFactor.Desktop;
    // No app store on this stand-in: purchases go nowhere.
    public Store Store => Store.None;
    public FTSVersion FTSVersion => FTSVersion.FTS5;

    public string GetTileScale() => "1";

    public void BackupDB(Guid userId) => CopyUserFiles(userId, _storageLocationService.GetPersistentDataPath(), BackupFolder(userId));

    public void RestoreDB(Guid userId) => CopyUserFiles(userId, BackupFolder(userId), _storageLocationService.GetPersistentDataPath());

    private string BackupFolder(Guid userId) => Path.Combine(_storageLocationService.GetExternalDataPath(), "Backup", userId.ToString());

    private static void CopyUserFiles(Guid userId, string from, string to)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, $"*{userId}*"))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        }
    }

    public void OpenUrl(string url) => Record("OpenUrl", url);

    public IDisposable PreventIdling() => new Idle();

    public Task<bool> ComposeMail(string[] recipients, string subject, string body = "", bool isHtml = false, byte[] attachmentData = null,
        string attachmentPath = "", string attachmentMimeType = "", string fileName = "", FileType fileType = FileType.Png)
    {
        Record("ComposeMail", subject);
        return Task.FromResult(true);
    }

    public void SaveFileAs(string filePath, string fileName, FileType fileType, object originatingView = null)
    {
        File.Copy(filePath, SavedPath(fileName), overwrite: true);
        Record("SaveFileAs", fileName);
    }

    public async Task SaveFileAs(byte[] data, string fileName, FileType fileType, object originatingView = null)
    {
        await File.WriteAllBytesAsync(SavedPath(fileName), data);
        Record("SaveFileAs", fileName);
    }

    public async Task SaveFileAs(Uri uri, string fileName, FileType fileType, object originatingView = null)
    {
        if (uri.IsFile)
        {
            File.Copy(uri.LocalPath, SavedPath(fileName), overwrite: true);
        }
        else
        {
            using var http = new HttpClient();
            await File.WriteAllBytesAsync(SavedPath(fileName), await http.GetByteArrayAsync(uri));
        }
        Record("SaveFileAs", fileName);
    }

    private string SavedPath(string fileName)
    {
        var folder = Path.Combine(_storageLocationService.GetExternalDataPath(), "Saved");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Path.GetFileName(fileName));
    }

    public Task<bool> IsMailClientConfigured(bool withAttachmentSupport) => Task.FromResult(true);

    public byte[] ImagePathToByteArray(string imagePath) => File.ReadAllBytes(imagePath);

    public byte[] FilePathToByteArray(string filePath) => File.ReadAllBytes(filePath);

    public void LaunchPrintFile(string file) => Record("LaunchPrintFile", file);

    public void LaunchPrintImage(string file) => Record("LaunchPrintImage", file);

    public void LaunchPrintFullSheet(Guid documentId, string url, string mimeType) => Record("LaunchPrintFullSheet", documentId.ToString());

    public void OpenLastFullsheetPrint(Guid documentId, string mimeType) => Record("OpenLastFullsheetPrint", documentId.ToString());

    public object GetDataContextFromFrameworkElement(object element) => element;

    public bool IsPrintPDFSupported() => true;

    public Task<OpenFileResult[]> OpenFile(string filter = null, bool multiselect = false) => Task.FromResult(Array.Empty<OpenFileResult>());

    public void CopyToClipboard(string text)
    {
        Clipboard = text;
        Record("CopyToClipboard", text);
    }

    public void CloseApplication()
    {
        IsClosed = true;
        Record("CloseApplication", "");
    }

    private sealed class Idle : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
