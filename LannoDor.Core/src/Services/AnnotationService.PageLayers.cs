/*
 * Loads a document's annotation layers and issue annotations from the user database and turns them
 * into view models. GetLayers fetches the layers of the document or its group, converts them into
 * folder layers, builds a view model for each one, and fills the annotations and annotation groups
 * of those that are not plain static folders. GetAnnotationByIssueId finds one issue annotation of
 * a document. Both methods open the user database with GetUserDb and then query its repositories.
 */
using Diacritics.Extensions;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Database;
using SQLite;
using Document = LannoDor.Client.Entities.Document;
using KnownFileFormats = LannoDor.Client.Enums.KnownFileFormats;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    public async Task<AnnotationViewModel> GetAnnotationByIssueId(Document document, Guid issueId)
    {
        var db = await GetUserDb();
        var repoAnnotation = await db.GetRepository<Annotation>();
        // The database query filters only on type and document. The issue id is matched in memory
        // after conversion.
        var annotation = await repoAnnotation.AsQueryable()
            .Where(a => (int)a.AnnotationType == (int)AnnotationTypes.Issue && a.DocumentId == document.Id)
            .ToListAsync();

        // Returns null when no issue of the document has the given id.
        var issue = annotation.Select(a => (AnnotationViewModel)a).FirstOrDefault(a => a.IssueId == issueId);

        return issue;
    }

    public async Task<IEnumerable<LayerViewModel>> GetLayers(Document document, int page,
        ProjectRole projectRole, bool skipSync = false,
        Guid? previouslySelectedLayerConnectedWithId = null,
        Guid? previouslySelectedFolderLayerId = null,
        Guid[] hiddenConnectedLayerIds = null,
        LayerViewModel previousPrivateDefaultLayer = null,
        LayerViewModel previousPublicDefaultLayer = null)
    {
        // For SheetInfo documents, page 0 becomes page 1. The layer query then matches layers on
        // every page, but only annotations with Page 1 are loaded. For other formats, page 0 keeps
        // all pages of annotations.
        if (document.FileFormat == KnownFileFormats.SheetInfo && page == 0)
        {
            page = 1;
        }

        var db = await GetUserDb();
        var repoLayer = await db.GetRepository<Layer>();
        var repoAnnotation = await db.GetRepository<Annotation>();
        var repoAnnotationGroup = await db.GetRepository<AnnotationGroup>();

        // Layers are matched by document.CurrentPage, not by page. With CurrentPage 3, layers on
        // pages 3 and 4 are kept, page 4 first, then by LayerOrder.
        var layers = await repoLayer.AsQueryable()
            .Where(l => l.GuidDocument == document.Id ||
                (document.GroupId != null && l.Group != null && l.Group.Id == document.GroupId))
            .Where(l => l.PageNumber == document.CurrentPage || l.PageNumber == document.CurrentPage + 1
                                                             ||
                                                             (document.FileFormat == KnownFileFormats.SheetInfo &&
                                                              page == 1))
            .OrderByDescending(l => l.PageNumber)
            .ThenBy(l => l.LayerOrder)
            .ToListAsync();

        var folderLayers = await layers.ToFolderLayers();

        var folderList = new List<LayerViewModel>();

        foreach (var folderLayer in folderLayers)
        {
            var layer = folderLayer.ToViewModelFromFolderLayers(document.Id, document.GroupId != null,
                !skipSync, previouslySelectedLayerConnectedWithId, previouslySelectedFolderLayerId,
                hiddenConnectedLayerIds);

            if (folderLayer.Type == FolderTypes.StaticLayer)
            {
                // The public check runs first. If it sets IsPrivate to true, the private check
                // below also matches and assigns IsPrivate again from the private default
                // comparison.
                if (folderLayer is SubFolderLayer { OriginalLayer.IsPublic: true} subLayer)
                {
                    subLayer.OriginalLayer.IsPrivate = previousPublicDefaultLayer == layer;
                }

                if (folderLayer is SubFolderLayer { OriginalLayer.IsPrivate: true } subLayer2)
                {
                    subLayer2.OriginalLayer.IsPrivate = previousPrivateDefaultLayer == layer;
                }

                // Static folders that are not sublayers go out with IsDefault false and no
                // annotations loaded.
                if (folderLayer is not SubFolderLayer)
                {
                    layer.IsDefault = false;
                    folderList.Add(layer);
                    continue;
                }

            }

            // A page of 0 loads the layer's annotations from every page.
            var annotations = await repoAnnotation
                .AsQueryable()
                .Where(a => a.LayerId == folderLayer.Id &&
                            (page == 0 || a.Page == page))
                .ToListAsync();
            
            foreach (var annotation in annotations)
            {
                var annotationViewModel = (AnnotationViewModel)annotation;

                // Clients and consultants may modify an annotation only on a private layer, and a
                // null IsPrivate counts as not private. Other roles keep the value set by the
                // conversion.
                if (projectRole is ProjectRole.Client or ProjectRole.Consultant)
                {
                    annotationViewModel.CanModify = layer!.IsPrivate ?? false;
                }

                layer!.Annotations.Add(annotationViewModel);
            }

            // Annotation groups are appended to the same Annotations list after the layer's
            // annotations.
            var annotationGroups = await repoAnnotationGroup
                .AsQueryable()
                .Where(a => a.LayerId == folderLayer.Id)
                .ToListAsync();

            foreach (var annotationGroup in annotationGroups)
            {
                var annotationGroupViewModel = (AnnotationGroupViewModel)annotationGroup;

                layer!.Annotations.Add(annotationGroupViewModel);
            }
            
            folderList.Add(layer!);
        }

        return folderList;
    }
}
