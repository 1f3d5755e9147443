/*
 * Maintains the photo list that the UI binds to (PhotoViewModels, CurrentPhoto, IsReadOnly)
 * together with the operations on it. These cover building the list for a project, an annotation
 * or the explorer view; saving taken or selected photos to local files; editing and deleting
 * photos; and syncing photo annotations down from the annotation service. Photos are stored as a
 * serialized list in each annotation's Data, so every edit deserializes that list, changes it and
 * serializes it again. The explorer-view, photo-array and annotation overloads call InitProject
 * first to set the project, users and storage info given to each view model, while the
 * project-only overload relies on an earlier InitProject. Sync-down writes changed layers and
 * annotations to the user database and, while the explorer view is active, merges or removes the
 * affected photos under _listLock.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using IdentityModel;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Core.DownloadCacheEx;
using User = LannoDor.Database.Entities.User;
using AnnotationType = LannoDor.Client.Entities.Annotations.AnnotationType;

namespace LannoDor.Core.Services;

public partial class PhotoService : MvxNotifyPropertyChanged, IPhotoService
{
    private readonly IPhotoManager _photoManager;
    private readonly IDatabaseService _databaseService;
    private readonly IAccountService _accountService;
    private readonly ILogger _logger;
    private readonly IAnnotationService _annotationService;
    private readonly IProjectService _projectService;
    private readonly IIssueTrackingService _issueTrackingService;
    private readonly ILannoDorFileDownloadCache _lannoDorFileDownloadCache;
    private readonly AnnotationServiceClient _annotationServiceClient;
    private readonly IConnectivityService _connectivityService;
    private readonly AzureBlobStorage _storageService;
    private readonly IStorageLocationService _storageLocation;
    private readonly IAsyncAlert _asyncAlert;
    private readonly ILoadingOverlay _loadingOverlay;
    private readonly IMvxPluralLanguageBinder _textSource;
    private readonly IMvxMessenger _messenger;
    /// <summary>
    /// Held only around explorer-view list changes, so a full explorer reload and the inserts and
    /// removals driven by sync do not interleave.
    /// </summary>
    private readonly AsyncLock _listLock = new ();
    
    private Guid _currentProjectId;
    private bool _isInExplorerView;
    private ObservableList<SelectablePhotoViewModel> _photoViewModels = [];
    private SelectablePhotoViewModel? _currentPhoto;
    private bool _isReadOnly;
    private StorageInfo? _storageInfo;
    /// <summary>
    /// Filled by InitProject and passed to every SelectablePhotoViewModel built from it.
    /// </summary>
    private ImmutableArray<User> _usersInProject;

    public PhotoService(
        IPhotoManager photoManager,
        IDatabaseService databaseService,
        IAccountService accountService,
        IAnnotationService annotationService,
        IProjectService projectService,
        IIssueTrackingService issueTrackingService,
        ILannoDorFileDownloadCache lannoDorFileDownloadCache,
        AnnotationServiceClient annotationServiceClient,
        IConnectivityService connectivityService,
        AzureBlobStorage storageService,
        IStorageLocationService storageLocation, IAsyncAlert asyncAlert,
        ILoadingOverlay loadingOverlay, IMvxPluralLanguageBinder textSource,
        IMvxMessenger messenger, ILoggerFactory loggerFactory)
    {
        _photoManager = photoManager;
        _databaseService = databaseService;
        _accountService = accountService;
        _annotationService = annotationService;
        _projectService = projectService;
        _issueTrackingService = issueTrackingService;
        _lannoDorFileDownloadCache = lannoDorFileDownloadCache;
        _annotationServiceClient = annotationServiceClient;
        _connectivityService = connectivityService;
        _storageService = storageService;
        _storageLocation = storageLocation;
        _asyncAlert = asyncAlert;
        _loadingOverlay = loadingOverlay;
        _textSource = textSource;
        _messenger = messenger;
        _logger = loggerFactory.GetLogger<PhotoService>();
    }

    public ObservableList<SelectablePhotoViewModel> PhotoViewModels
    {
        get => _photoViewModels;
        set => SetProperty(ref _photoViewModels, value);
    }

    /// <summary>
    /// Invoked after CurrentPhoto is set, so the owner can raise its dependent properties.
    /// </summary>
    public Action? RaiseCurrentPhotosProperties { get; set; }

    public SelectablePhotoViewModel? CurrentPhoto
    {
        get => _currentPhoto;
        set
        {
            // The callback runs on every set, even when SetProperty finds the value unchanged.
            SetProperty(ref _currentPhoto, value);
            RaiseCurrentPhotosProperties?.Invoke();
        }
    }

    /// <summary>
    /// Invoked after IsReadOnly is set, so the owner can raise its dependent properties.
    /// </summary>
    public Action? RaiseIsReadonlyProperties { get; set; }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            SetProperty(ref _isReadOnly, value);
            RaiseIsReadonlyProperties?.Invoke();
        }
    }

    public async Task InitProject(Guid projectId)
    {
        // Resets the service to a read-only state outside explorer view. InitPhotosForExplorerView
        // turns the explorer flag on afterwards, and the other callers set IsReadOnly according to
        // their own rules.
        _isInExplorerView = false;
        IsReadOnly = true;
        PhotoViewModels.Clear();
        _currentProjectId = projectId;
        // With OnlyOnRanToCompletion, a faulted or cancelled GetUsers cancels the continuation, so
        // this await throws instead of storing a partial list. ConfigureAwait(false) lets the
        // remaining lines run off the caller's context.
        _usersInProject = await _projectService.GetUsers(projectId)
            .ContinueWith(task => task.Result.ToImmutableArray(), TaskContinuationOptions.OnlyOnRanToCompletion)
            .ConfigureAwait(false);
        _storageInfo = await _projectService.GetStorageInfo(projectId);
    }

    public async Task InitPhotosAndTitleAndReadOnly(Guid projectId)
    {
        // The view models below take _currentProjectId, _usersInProject and _storageInfo from an
        // earlier InitProject, not from the projectId argument.
        var currentUserId = _accountService.Account.Id;
        var userDb = await _databaseService.GetUserDatabase(_accountService.Account);
        var annotationRepo = await userDb.GetRepository<Annotation>();
        var annotations = await annotationRepo.List(input => input.AnnotationType == AnnotationType.Photo && input.ProjectId == projectId && input.IsActive);
        var project = await _projectService.GetProject(projectId);
        // The list is read-only only when the project is found and the role is none of the three
        // listed. For example, SiteManager gives false, any other role gives true, and a null
        // project also gives false.
        IsReadOnly = project is { ProjectRole: not (ProjectRole.ProjectManager or ProjectRole.SiteManager or ProjectRole.Admin) };
        PhotoViewModels.Clear();

        Func<Guid, bool> canDeleteFunc;

        // When the project requires a template, delete rights depend on admin status or the
        // current issue; otherwise anyone may delete.
        if (await _projectService.IsTemplateRequired(projectId))
        {
            var isAdmin = await _projectService.IsAdmin(projectId, currentUserId);
            var usersInIssue = _usersInProject.Where(x => x.UserId == currentUserId).ToList();

            canDeleteFunc = (userId) =>
            {
                if (isAdmin)
                {
                    return true;
                }

                var currentIssue = _issueTrackingService.CurrentIssue;

                // The creator of the current issue may delete.
                if (currentIssue.CreatedBy.UserId == userId)
                {
                    return true;
                }

                var issueTasks = currentIssue.Tasks.Safe();

                // Any assignee of one of the issue's tasks may also delete.
                return issueTasks.Any(t => t.Assignee?.UserId == userId);
            };
        }
        else
        {
            canDeleteFunc = (_) => true;
        }

        var photos = new List<Photo>();
        
        foreach (var annotation in annotations)
        {
            foreach (var photo in annotation.DeserializePhotos())
            {
                photos.Add(photo);
            }
        }

        // canDeleteFunc is called with the current user's id for every photo, so all photos in
        // this list get the same flag. Because Select is lazy, the lambda runs when ReplaceAll
        // enumerates the sequence and reads CurrentIssue at that moment.
        var initedPhotos = photos
            .Select(photo => new SelectablePhotoViewModel(photo, _currentProjectId, _usersInProject, _storageInfo,
                canDeleteFunc.Invoke(currentUserId)));

        // Newest photos first.
        PhotoViewModels.ReplaceAll(initedPhotos.OrderByDescending(x => x.TakenOn));
    }

    public async Task InitPhotosAndTitleAndReadOnly(Photo[] photos, Guid projectId)
    {
        await InitProject(projectId);
        // Photos passed in directly are never deletable.
        PhotoViewModels.ReplaceAll(photos.Select(photo => new SelectablePhotoViewModel(photo, _currentProjectId, _usersInProject, _storageInfo, false))
            .OrderByDescending(x => x.TakenOn));
    }

    public async Task InitPhotosAndTitleAndReadOnly(Guid annotationId, Guid projectId)
    {
        await InitProject(projectId);
        var annotation = _annotationService.FindAnnotation(annotationId);
        if (annotation == null)
        {
            return;
        }

        // The list is editable only for the annotation's owner or a user who may edit others'
        // annotations, and the delete flag below is the inverse of read-only.
        IsReadOnly = !annotation.IsOwner && !_annotationService.CanEditOtherAnnotations;
        var photos = annotation.Photos.Safe()
            .Select(photo => new SelectablePhotoViewModel(photo, _currentProjectId, _usersInProject, _storageInfo,
                !IsReadOnly, annotationId: annotationId))
            .OrderByDescending(x => x.TakenOn);

        PhotoViewModels.ReplaceAll(photos);
    }

    public async Task InitPhotosForExplorerView(Guid projectId)
    {
        await InitProject(projectId);
        _isInExplorerView = true;
        var projectRole = await _projectService.GetProjectRole(projectId);
        var canDeleteOtherPhotos = projectRole.CanEditOtherAnnotations();
        var photos = (await GetProjectPhotos(projectId))
            .Select(photo => new SelectablePhotoViewModel(photo.Photo, _currentProjectId, _usersInProject, _storageInfo, photo.Photo.UploadedBy == _accountService.Account.Id | canDeleteOtherPhotos,
                photo.DocumentId,
                photo.DocumentName,
                photo.AnnotationId))
            .OrderByDescending(p => p.TakenOn)
            .ToArray();
        using (await _listLock.LockAsync())
        {
            PhotoViewModels.ReplaceAll(photos);
        }
    }

    private async Task UpdatePhotosForExplorerView(Annotation[] annotations)
    {
        // Sync changes touch the list only while the explorer view is showing.
        if (!_isInExplorerView || annotations.None())
        {
            return;
        }
        
        var projectRole = await _projectService.GetProjectRole(_currentProjectId);
        var canDeleteOtherPhotos = projectRole.CanEditOtherAnnotations();
        var photos = (await GetPhotoReference(annotations))
            .Select(photo => new SelectablePhotoViewModel(photo.Photo, _currentProjectId, _usersInProject, _storageInfo, photo.Photo.UploadedBy == _accountService.Account.Id | canDeleteOtherPhotos,
                photo.DocumentId,
                photo.DocumentName,
                photo.AnnotationId))
            .ToArray();

        using (await _listLock.LockAsync())
        {
            foreach (var photo in photos)
            {
                // Photos already listed by id are skipped, so re-synced annotations do not create
                // duplicates, but existing entries are not refreshed either.
                if (PhotoViewModels.Any(p => p.Id == photo.Id))
                {
                    continue;
                }

                PhotoViewModels.InsertSorted(photo, p => p.TakenOn);
            }
        }
    }

    private async Task DeletePhotosForExplorerView(Annotation[] annotations)
    {
        if (!_isInExplorerView || annotations.None())
        {
            return;
        }

        var annotationIds = annotations.Select(a => a.Id).ToArray();
        // Photo ids come from the annotation service's copy of the annotations, which is read
        // before UpdateAnnotations deletes the rows.
        var deletedPhotos = await GetPhotosFromAnnotations(annotationIds);
        var photoIds = deletedPhotos.Select(p => p.Id);

        using (await _listLock.LockAsync())
        {
            var photos = PhotoViewModels.Where(p => photoIds.Contains(p.Id)).ToArray();
            if (photos.Any())
            {
                PhotoViewModels.RemoveRange(photos);
            }
        }
    }

    private async Task<Photo[]> GetPhotosFromAnnotations(Guid[] annotationIds)
    {
        var annotations = await _annotationService.GetAnnotations(annotationIds);

        return annotations.SelectMany(a => a.DeserializePhotos()).ToArray();
    }

    public async Task<ImageResult[]> SelectNewPhotos(object originatingView)
    {
        var result = await _photoManager.ShowSelectFrom(originatingView);

        // Only a non-empty result whose first element is non-null gets validated. A null result,
        // an empty one or [null, …] yields an empty array.
        return result is [not null, ..]
            ? await ValidateAndSavePhotoSelection(result)
            : [];
    }

    public async Task<ImageResult[]> SelectNewPhoto()
    {
        var photos = await _photoManager.SelectPhotosFromGallery();
        return await ValidateAndSavePhotoSelection(photos);
    }

    public async Task<ImageResult[]> SelectFiles()
    {
        var photos = await _photoManager.OpenFiles();
        return await ValidateAndSavePhotoSelection(photos);
    }

    public async Task<ImageResult?> TakeNewPhoto()
    {
        var result = await _photoManager.TakePhoto();
        // A null result yields null. Otherwise null entries are dropped, the rest are saved, and
        // the first saved result is returned, or null if none was saved.
        return result == null
            ? null
            : (await ValidateAndSavePhotoSelection(result.Safe().Where(r => r != null).ToArray())).FirstOrDefault();
    }

    private async Task<ImageResult[]> ValidateAndSavePhotoSelection(TakeOrSelectPhotoResult?[] photos)
    {
        // One alert is shown if any result failed; the successful ones are still saved below.
        if (photos.Safe().Any(r => !r!.Success))
        {
            await _asyncAlert.ShowSystem(_textSource.GetText("error"), _textSource.GetText("photo_unable_to_select"), _textSource.GetText("ok"));
        }

        var results = new List<ImageResult>();
        using (_loadingOverlay.Show(false, true, _textSource.GetText("add_photo_title")))
        {
            var photosToSave = photos.Safe().Where(p => p!.Success).ToArray();

            var photoCount = photosToSave.Length;
            var current = 0;

            foreach (var photo in photosToSave)
            {
                // Shows progress with a 1-based counter, for example 2 and 5 for the second of
                // five photos.
                _loadingOverlay.UpdateText(_textSource.GetText("items_count", ++current, photoCount));
                results.Add(await SavePhoto(photo!));
            }
        }

        return results.ToArray();
    }

    private async Task<ImageResult?> SavePhoto(TakeOrSelectPhotoResult photoResult)
    {
        ImageResult? result = null;

        // The synchronous save and file write run on the thread pool so the caller is not blocked.
        await Task.Run(() =>
        {
            result = SavePhoto(photoResult.PhotoBytes, photoResult.IsFromCamera, photoResult.ShouldEdit,
                takenOn: photoResult.TakenOn, originalFileName:photoResult.OriginalFileName);
        });

        return result;
    }

    public ImageResult? SavePhoto(byte[] photoBytes, bool isFromCamera = false, bool shouldEdit = false,
        Guid? oldPhotoId = null, DateTimeOffset? takenOn = null, string? originalFileName=null)
    {
        // Returns null when there are no bytes to save.
        if (photoBytes.None())
        {
            return null;
        }

        // Passing oldPhotoId reuses that id and therefore the same local path and blob name.
        var id = oldPhotoId ?? Guid.NewGuid();
        var localPath = GetLocalPath(id);

        var result = new ImageResult
        {
            Id = id,
            LocalPath = localPath,
            IsPhotoFromCamera = isFromCamera,
            ShouldEdit = shouldEdit,
            TakenOn = takenOn,
            OriginalFileName = originalFileName
        };
        _photoManager.SaveFile(result.LocalPath!, photoBytes);

        // Photos flagged for editing are left out of the upload queue here.
        if (!shouldEdit)
        {
            // The photo is queued under whatever project is current at save time.
            Enqueue(result, _currentProjectId);
        }

        return result;
    }

    public SelectablePhotoViewModel CreatePhotoViewModel(ImageResult imageResult, Guid ownerId, string ownerName,
        bool selected = false)
    {
        return new SelectablePhotoViewModel
        {
            Id = imageResult.Id,
            Url = imageResult.RemoteUrl,
            LocalImagePath = imageResult.LocalPath,
            UploaderName = ownerName,
            UploadedBy = ownerId,
            TakenOn = imageResult.TakenOn.GetValueOrDefault(),
            Selected = selected,
            InSelectMode = selected
        };
    }

    /// <summary>
    /// Builds the project resource URL followed by "/photos/{id}.jpg" with the Sas string appended
    /// as-is, for example &lt;project url&gt;/photos/X.jpg&lt;Sas&gt;.
    /// </summary>
    public string GetFullAzureStoragePhotoUrl(Guid projectId, Guid photoId, StorageInfo storageInfo, string extension = ".jpg") =>
        _storageService.GetProjectResourceUrl(projectId, storageInfo.Uri) + '/' + GetPhotoUrl(photoId, extension) + storageInfo.Sas;

    /// <summary>
    /// The extension is added after Path.Combine, giving &lt;persistent data path&gt;/X.jpg for id
    /// X.
    /// </summary>
    public string GetLocalPath(Guid photoId, string extension = ".jpg")
        => Path.Combine(_storageLocation.GetPersistentDataPath(), photoId.ToString()) + extension;

    private string GetPhotoUrl(Guid photoId, string extension = ".jpg") =>
        $"photos/{photoId}{extension}";

    public string GetFullAzureStoragePhotoThumbnailUrl(Guid projectId, Guid photoId, StorageInfo storageInfo, string extension = ".jpg") =>
        _storageService.GetProjectResourceUrl(projectId, storageInfo.Uri) + '/' + GetPhotoThumbnailUrl(photoId, extension) + storageInfo.Sas;

    /// <summary>
    /// A thumbnail blob name differs only by the "-thumb" suffix, for example photos/X-thumb.jpg.
    /// </summary>
    private string GetPhotoThumbnailUrl(Guid photoId, string extension = ".jpg") =>
        $"photos/{photoId}-thumb{extension}";

    public async Task SavePhoto(SelectablePhotoViewModel photo)
    {
        // Without an annotation id there is no stored list to update.
        if (photo == default! || photo.AnnotationId == default)
        {
            return;
        }

        var annotation = await _annotationService.GetAnnotation(photo.AnnotationId!.Value);
        var photos = annotation.DeserializePhotos();
        var photoToUpdate = photos.FirstOrDefault(p => p.Id == photo.Id);
        if (photoToUpdate != null)
        {
            // The old entry is removed and the new one appended, so the edited photo ends up last
            // in the serialized list.
            photos = photos.Except([photoToUpdate]).ToArray();
        }
        photos = photos.Concat([photo.ToPhoto()]).ToArray();
        annotation.Data = LannoDorMvxJsonConverter.Serialize(photos);
        await _annotationService.SaveAndSync(annotation, false);
    }

    public async Task DeletePhotos(Guid[] photoIds)
    {
        // Only photos that are currently listed are removed from the UI list.
        var photos = PhotoViewModels.Where(p => photoIds.Contains(p.Id)).ToArray();
        PhotoViewModels.RemoveRange(photos);
        // Photos with a Url are treated as uploaded, so their cached copies are deleted by that
        // URL. Photos without one are treated as still pending.
        var remotePhotos = photos.Where(p => !string.IsNullOrEmpty(p.Url)).ToArray();
        var remotePhotoIds = remotePhotos.Select(p => p.Url)!.ToArray();

        DeleteInCachePhotos(remotePhotoIds!);

        var localPhotos = photos.Except(remotePhotos);

        // Requested ids missing from the list are also cleared from the queue. For example, with
        // ids [A, B] and only A listed, B is still passed to DeletePendingUploadPhotos.
        var notFoundIds = photoIds.Except(photos.Select(p => p.Id)).ToArray();
        var pendingIds = localPhotos.Select(p => p.Id).Concat(notFoundIds).ToArray();

        await DeletePendingUploadPhotos(pendingIds);

        // Only listed photos tied to an annotation are removed from annotation data.
        var photosWithAnnotationReference = photos.Where(p => p.AnnotationId != null).ToArray();
        await DeletePhotosFromAnnotation(photosWithAnnotationReference);
    }

    private void DeleteInCachePhotos(IEnumerable<string> urls)
    {
        foreach (var url in urls)
        {
            _lannoDorFileDownloadCache.DeleteFile(url!);
        }
    }

    private async Task DeletePhotosFromAnnotation(SelectablePhotoViewModel[] photos)
    {
        if (photos.None())
        {
            return;
        }

        var photoIds = photos.Select(p => p.Id).ToArray();
        var annotationIds = photos.Select(p => p.AnnotationId!.Value).Distinct().ToArray();
        var annotations = await _annotationService.GetAnnotations(annotationIds);

        foreach (var annotation in annotations)
        {
            var existingPhotos = annotation.DeserializePhotos();
            var deletedPhotos = existingPhotos.Where(p => photoIds.Contains(p.Id)).ToArray();
            var updatedPhotos = existingPhotos.Except(deletedPhotos).ToArray();

            // An annotation that still has photos is serialized again. One left empty is removed
            // from its layer and deactivated instead, and both cases are marked dirty and saved in
            // one batch.
            if (updatedPhotos.Any())
            {
                annotation.Data = LannoDorMvxJsonConverter.Serialize(updatedPhotos);
                _annotationService.UpdatePhotoAnnotation(annotation.Id, updatedPhotos);
            }
            else
            {
                _annotationService.RemoveAnnotationFromLayer(annotation.Id);
                annotation.IsActive = false;
            }

            annotation.IsDirty = true;
        }
        await _annotationService.SaveAndSync(annotations, false, false);
    }

    private async Task<PhotoReference[]> GetProjectPhotos(Guid projectId)
    {
        var userDb = await _databaseService.GetUserDatabase(_accountService.Account);
        var annotationRepo = await userDb.GetRepository<Annotation>();
        var annotations = await annotationRepo.List(input => input.AnnotationType == AnnotationType.Photo && input.ProjectId == projectId && input.IsActive);

        return await GetPhotoReference(annotations.ToArray());
    }

    private async Task<PhotoReference[]> GetPhotoReference(Annotation[] annotations)
    {
        if (annotations.None())
        {
            return [];
        }

        var userDb = await _databaseService.GetUserDatabase(_accountService.Account);
        var documentRepo = await userDb.GetRepository<Document>();
        // Grouping by document lets all needed documents be fetched in a single repository query.
        var annotationDocuments = annotations.GroupBy(a => a.DocumentId).ToArray();
        var documentIds = annotationDocuments.Select(x => x.Key).ToArray();
        var documents = await documentRepo.List(documentIds, ids => d => ids.Contains(d.Id));

        return annotationDocuments
            .SelectMany(g =>
            {
                var document = documents.FirstOrDefault(d => d.Id == g.Key);
                // Annotations whose document is not in the user database contribute no photos.
                if (document == null)
                {
                    return [];
                }

                return g
                    .SelectMany(a =>
                    {
                        var photos = a.DeserializePhotos();

                        return photos.Select(p => new { AnnotationId = a.Id, Photo = p });
                    })
                    .Where(x => x.Photo != null)
                    .Select(x => new PhotoReference(document.Id, document.Name, x.AnnotationId, x.Photo!))
                    .ToArray();
            })
            .ToArray();
    }

    /// <summary>
    /// The sync service is resolved from the MvvmCross container on first access rather than
    /// injected through the constructor.
    /// </summary>
    private IProjectSyncService ProjectSyncService => _projectSyncService.Value;
    private readonly Lazy<IProjectSyncService> _projectSyncService = new (() => Mvx.IoCProvider!.Resolve<IProjectSyncService>());
    private Task? _currentSyncDown;

    public async Task SyncDown(Guid projectId)
    {
        if (!_connectivityService.IsConnected)
        {
            return;
        }

        // This uses the same single-running-task rule as uploads, but ignores projectId. A call
        // for another project made while a sync is running simply awaits the running sync.
        if (_currentSyncDown is not { IsCompleted: false, IsFaulted: false } || _currentSyncDown.IsCanceled)
        {
            _currentSyncDown = SyncDownInternal(projectId);
        }

        await _currentSyncDown;
    }

    private async Task SyncDownInternal(Guid projectId)
    {
        var userDb = await _databaseService.GetUserDatabase(_accountService.Account);
        var projectSync = await ProjectSyncService.GetProjectSync(projectId, ProjectSyncType.Photo);
        // The request is incremental, starting from the RowVersion and ModifiedSince recorded by
        // the last successful sync of this project's photos.
        var response = await _annotationServiceClient.GetPictureAnnotations(projectId, projectSync.RowVersion, projectSync.ModifiedSince);
        // On failure the sync record is not advanced, so the next call asks for the same range
        // again.
        if (!response.IsSuccessful)
        {
            _logger.Log(LogLevel.Error, response.Exception, "Unable to sync photos. Response status: {0}. Response message: {1}.", response.StatusCode, response.ErrorMessage ?? "None");
            return;
        }

        var photoStructure = response.Payload!;
        await UpdatePhotoAnnotations(userDb, photoStructure.Layers, photoStructure.Annotations);

        // The sync marker advances only after the local writes finish; if they throw, the same
        // changes are fetched again.
        await ProjectSyncService.UpdateProjectSync(userDb, projectSync, photoStructure.RowVersion, photoStructure.RequestDate);
    }

    private async Task UpdatePhotoAnnotations(IDatabaseConnection userDb, IList<Layer> layers, IList<Annotation> annotations)
    {
        // With no changes the repositories are not touched, but the caller still advances the sync
        // marker.
        var hasChangedElements = layers.Safe().Any() || annotations.Safe().Any();
        if (!hasChangedElements)
        {
            return;
        }

        var layersRepo = await userDb.GetRepository<Layer>();
        await UpdateLayers(layersRepo, layers);
        var annotationsRepo = await userDb.GetRepository<Annotation>();
        await UpdateAnnotations(annotationsRepo, annotations);
    }

    private async Task UpdateLayers(IRepository<Layer> repository, IList<Layer> layers)
    {
        // Active entries are upserted and inactive ones are deleted locally.
        var layersToAddOrUpdate = layers.Where(x => x.IsActive).ToArray();
        var layersToRemove = layers.Where(x => !x.IsActive).ToArray();

        await repository.InsertOrUpdateAll(layersToAddOrUpdate);
        await repository.DeleteAll(layersToRemove, x => x.Id);
    }

    private async Task UpdateAnnotations(IRepository<Annotation> repository, IList<Annotation> annotations)
    {
        var annotationsToAddOrUpdate = annotations.Where(x => x.IsActive).ToArray();
        var annotationsToRemove = annotations.Where(x => !x.IsActive).ToArray();

        await repository.InsertOrUpdateAll(annotationsToAddOrUpdate);

        // The explorer list is updated after the upserts are stored. Removals run before the rows
        // are deleted from the repository.
        await UpdatePhotosForExplorerView(annotationsToAddOrUpdate);
        await DeletePhotosForExplorerView(annotationsToRemove);

        await repository.DeleteAll(annotationsToRemove, x => x.Id);
    }

    public async Task DownloadOfflinePhotos(Annotation[] annotations)
    {
        if (annotations.None())
        {
            return;
        }

        // Photos from all annotations are flattened and grouped by project, so storage info is
        // fetched once per project.
        var groupedPhotos = annotations
            .SelectMany(a => a.DeserializePhotos()
                .Select(photo => new { a.ProjectId, photo }))
            .GroupBy(x => x.ProjectId, x => x.photo)
            .ToArray();

        foreach (var group in groupedPhotos)
        {
            await DownloadOfflinePhotosForProject(group.Key, group.ToArray());
        }
    }

    private async Task DownloadOfflinePhotosForProject(Guid projectId, Photo[] photos)
    {
        var storageInfo = await _projectService.GetStorageInfo(projectId);
        foreach (var photo in photos)
        {
            try
            {
                var url = GetFullAzureStoragePhotoUrl(projectId, photo.Id, storageInfo);
                // Asks the download cache for a local copy. A failure for one photo is logged and
                // the loop moves on to the rest.
                await _lannoDorFileDownloadCache.RequestLocalFilePathAsync(url);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to download photo {0} for offline", photo.Id);
            }
        }
    }
}
