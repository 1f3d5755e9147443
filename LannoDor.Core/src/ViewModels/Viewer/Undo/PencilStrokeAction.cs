/*
 * Undo step for a pencil stroke that passes the stroke's view models to the service's remove and
 * restore calls. These run synchronously and are wrapped in completed tasks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class PencilStrokeAction : IUndoableAction
{
    private readonly IAnnotationService _annotationService;
    private readonly AnnotationViewModel[] _stroke;

    public PencilStrokeAction(IAnnotationService annotationService, AnnotationViewModel[] stroke)
    {
        _annotationService = annotationService;
        _stroke = stroke;
    }

    /// <summary>
    /// Has one entry per stroke element, and duplicate types are kept.
    /// </summary>
    public IReadOnlyCollection<AnnotationType> AnnotationTypes => _stroke.Select(a => a.AnnotationType).ToArray();

    /// <summary>
    /// The bool from the service becomes the step's result unchanged.
    /// </summary>
    public Task<bool> Undo() => Task.FromResult(_annotationService.TryRemovePencilStroke(_stroke));

    public Task<bool> Redo() => Task.FromResult(_annotationService.TryRestorePencilStroke(_stroke));
}
