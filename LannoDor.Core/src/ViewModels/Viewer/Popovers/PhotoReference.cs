/*
 * Plain mutable holder that ties a photo to its document, by id and name, and to the annotation it
 * belongs to. The constructor only copies its four arguments into settable properties.
 */
using System;
using Diacritics.Extensions;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Services;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class PhotoReference
{
    public PhotoReference(Guid documentId, string documentName, Guid annotationId, Photo photo)
    {
        DocumentId = documentId;
        DocumentName = documentName;
        AnnotationId = annotationId;
        Photo = photo;
    }

    public Guid DocumentId { get; set; }

    public string DocumentName { get; set; }

    public Guid AnnotationId { get; set; }

    public Photo Photo { get; set; }
}
