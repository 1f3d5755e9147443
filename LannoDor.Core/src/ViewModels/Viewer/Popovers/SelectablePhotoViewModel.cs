/*
 * View model for one photo in a selectable photo list. The parameterless constructor is for a new,
 * unsaved photo: it marks it new and deletable and stamps it with the current time. The other
 * constructor takes a stored Photo, resolves the uploader's name from the project users, and keeps
 * the Photo as the source for change tracking. ToPhoto turns the current state back into a Photo
 * entity.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Diacritics.Extensions;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database.Entities;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

[SuppressMessage("ReSharper", "UnassignedGetOnlyAutoProperty")]
public class SelectablePhotoViewModel : BaseSelectablePhotoViewModel
{
    private readonly Photo? _source;
    private string? _documentName;
    private ICommand? _showDocument;

    private string? _description;
    private bool _isSolution;

    public SelectablePhotoViewModel()
    {
        IsNew = true;
        CanDelete = true;
        TakenOn = DateTimeOffset.Now;
    }

    public SelectablePhotoViewModel(
        Photo photo,
        Guid projectId,
        ImmutableArray<User> usersOfProject,
        StorageInfo storageInfo,
        bool canDelete,
        Guid? documentId = null,
        string documentName = "",
        Guid? annotationId = null)
        : base(
            photo.Id,
            photo.Extension,
            photo.UploadedBy,
            usersOfProject.FirstOrDefault(x => x.UserId == photo.UploadedBy)?.FullName,
            photo.TakenOn.GetValueOrDefault(),
            projectId,
            storageInfo,
            canDelete)
    {
        // The source is kept so HasChanges can compare the edited description against it.
        _source = photo ?? throw new ArgumentNullException();
        Description = _source.Description;
        IsNew = false;
        IsSolution = _source.IsSolution;
        DocumentName = documentName;
        DocumentId = documentId;
        AnnotationId = annotationId;
    }

    public string? DocumentName
    {
        get => _documentName;
        set => SetProperty(ref _documentName, value);
    }

    public Guid? DocumentId { get; private set; }
    public Guid? AnnotationId { get; private set; }

    /// <summary>
    /// All modal screens are closed before the document viewer opens; DocumentId must be set,
    /// because its value is read without a check.
    /// </summary>
    public ICommand ShowDocument => _showDocument ?? (_showDocument = new MvxCommand(() =>
    {
        NavigationService.ChangePresentation(new CloseAllModalPresentationHint());
        this.ShowViewModel<DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel { DocumentId = DocumentId!.Value });
    }));

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// Compares only the description: a new photo has no source, so it counts as changed once
    /// Description is not null.
    /// </summary>
    public bool HasChanges => Description != _source?.Description;

    public bool IsSolution
    {
        get => _isSolution;
        set => SetProperty(ref _isSolution, value);
    }

    /// <summary>
    /// Builds a Photo from the current id, uploader, description and date, so an edited Description
    /// is carried over.
    /// </summary>
    public Photo ToPhoto() =>
        new(Id, UploadedBy, Description, TakenOn, "");
}
