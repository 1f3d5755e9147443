/*
 * Represents a photo in a selectable list, either new or already stored. A new photo is deletable
 * and taken now. For a stored photo, the constructor uses the file at the photo service's local
 * path if it exists. It builds the remote full and thumbnail URLs only when that file is absent.
 * IsUploading is true whenever a local image path is set, and LocalPath prefers a cache path given
 * through RefreshLocalImage.
 */
using System.Linq.Expressions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.ViewModels;

public class BaseSelectablePhotoViewModel : Browse.SelectableItemViewModel
{
    private string _imageCachePath;
    private string _url;
    private string _thumbnailUrl;
    private string _localImagePath;
    private string _uploaderName;
    private DateTimeOffset _takenOn;
    private bool _inSelectMode;

    /// <summary>
    /// Resolved from the IoC container when each instance is constructed.
    /// </summary>
    protected readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

    public BaseSelectablePhotoViewModel()
    {
        IsNew = true;
        CanDelete = true;
        TakenOn = DateTimeOffset.Now;
    }

    public BaseSelectablePhotoViewModel(Guid id, string extension, Guid uploadedBy, string uploaderName, DateTimeOffset takenOn, Guid projectId,
        StorageInfo storageInfo, bool canDelete)
    {
        Id = id;
        UploadedBy = uploadedBy;
        UploaderName = uploaderName;
        TakenOn = takenOn;
        CanDelete = canDelete;
        IsNew = false;
        ProjectId = projectId;

        // The services are resolved again on every access through the properties below.
        string localPath = _photoService.GetLocalPath(Id, extension);
        if (_photoManager.FileExists(localPath))
        {
            LocalImagePath = localPath;
            // Returning here leaves Url and ThumbnailUrl null for a photo found on disk.
            return;
        }

        Url =  _photoService.GetFullAzureStoragePhotoUrl(projectId, Id, storageInfo, extension);
        ThumbnailUrl = _photoService.GetFullAzureStoragePhotoThumbnailUrl(projectId, Id, storageInfo, extension);
    }

    private IPhotoService _photoService => Mvx.IoCProvider.Resolve<IPhotoService>();
    private IPhotoManager _photoManager => Mvx.IoCProvider.Resolve<IPhotoManager>();
    public Guid ProjectId { get; }
    public bool IsNew { get; protected set; }
    public bool CanDelete { get; protected set; }

    public string Url
    {
        get { return _url; }
        set { SetProperty(ref _url, value); }
    }

    public string ThumbnailUrl
    {
        get { return _thumbnailUrl; }
        set { SetProperty(ref _thumbnailUrl, value); }
    }

    public string LocalImagePath
    {
        get { return _localImagePath; }
        set
        {
            // IsUploading is derived from LocalImagePath, so it is notified only when the path
            // actually changes.
            if (SetProperty(ref _localImagePath, value))
                RaisePropertyChanged(nameof(IsUploading));
        }
    }

    /// <summary>
    /// After RefreshLocalImage("a.jpg"), this returns "a.jpg" even when LocalImagePath is set; with
    /// no cache path, it falls back to LocalImagePath.
    /// </summary>
    public string LocalPath => _imageCachePath ?? LocalImagePath;

    public string ErrorImagePath => "res:icon_document_not_found";

    public Guid Id { get; set; }

    public bool IsUploading => !string.IsNullOrEmpty(LocalImagePath);

    public Guid UploadedBy { get; set; }

    public string UploaderName
    {
        get { return _uploaderName; }
        set { SetProperty(ref _uploaderName, value); }
    }

    public DateTimeOffset TakenOn
    {
        get { return _takenOn; }
        set { SetProperty(ref _takenOn, value); }
    }

    public bool InSelectMode
    {
        get { return _inSelectMode; }
        set
        {
            SetProperty(ref _inSelectMode, value);
            // Selectable is notified here even when SetProperty found the value unchanged.
            RaisePropertyChanged(() => Selectable);
        }
    }

    public bool Selectable => InSelectMode;
    
    public void RefreshLocalImage(string imageCachePath)
    {
        _imageCachePath = imageCachePath;
        // Only LocalPath is notified; LocalImagePath and IsUploading keep their values.
        RaisePropertyChanged(nameof(LocalPath));
    }
}
