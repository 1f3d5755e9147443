// Stands for the platform's IAnnotationManager (the renderer that draws annotations on the
// document view): draws nothing, but records each call with its arguments and keeps the state
// that callers read back (annotations per layer, selection, scale and zoom per context); it
// counts an area measure's pixels as the renderer does.
using LannoDor.Client.Entities.Annotations;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Size = LannoDor.Client.Entities.Annotations.Size;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using MvvmCross;

namespace LannoDor.Platform;

public class AnnotationManager : IAnnotationManager
{
    private readonly object _lock = new();
    private readonly Dictionary<Guid, (Guid LayerId, bool Visible, AnnotationViewModel Annotation)> _annotations = new();
    private readonly Dictionary<string, float> _scales = new();
    private readonly Dictionary<string, float> _zooms = new();
    private readonly Dictionary<(Guid, string), object[]> _subElements = new();

    /// <summary>Every call, in order, as "Method(arguments)".</summary>
    public List<string> Calls { get; } = new();

    public HashSet<Guid> Selected { get; } = new();

    public HashSet<string> Contexts { get; } = new();

    public IReadOnlyCollection<Guid> Annotations { get { lock (_lock) return _annotations.Keys.ToList(); } }

    private void Record(string call)
    {
        lock (_lock) Calls.Add(call);
    }

    public void Add(AnnotationViewModel[] annotations, Guid layerId, bool isLayerVisible)
    {
        lock (_lock)
        {
            foreach (var annotation in annotations) _annotations[annotation.Id] = (layerId, isLayerVisible, annotation);
        }
        Record($"Add({string.Join(",", annotations.Select(a => a.Id))}, {layerId}, {isLayerVisible})");
    }

    public void Remove(AnnotationViewModel[] annotations, Guid layerId)
    {
        lock (_lock)
        {
            foreach (var annotation in annotations) _annotations.Remove(annotation.Id);
        }
        Record($"Remove({string.Join(",", annotations.Select(a => a.Id))}, {layerId})");
    }

    public void Draw(Guid id, string context, bool updatePath = false) => Record($"Draw({id}, {context}, {updatePath})");

    public void Draw(IEnumerable<Guid> ids, string context, bool updatePath = false) => Record($"Draw({string.Join(",", ids)}, {context}, {updatePath})");

    public void SelectAnnotation(Guid id, string context = "")
    {
        lock (_lock) Selected.Add(id);
        Record($"SelectAnnotation({id}, {context})");
    }

    public void UnselectAnnotation(Guid id, string context = "")
    {
        lock (_lock) Selected.Remove(id);
        Record($"UnselectAnnotation({id}, {context})");
    }

    public void SetAnnotationManagerContext(string context, object mainContainer, object editionContainer)
    {
        lock (_lock) Contexts.Add(context);
        Record($"SetAnnotationManagerContext({context})");
    }

    public void UpdateAnnotationsVisibilityForLayer(Guid id) => Record($"UpdateAnnotationsVisibilityForLayer({id})");

    public void UpdateAnnotationsVisibilityForSmartPathLayer(Guid id) => Record($"UpdateAnnotationsVisibilityForSmartPathLayer({id})");

    public void DeleteLayer(Guid id)
    {
        lock (_lock)
        {
            foreach (var key in _annotations.Where(a => a.Value.LayerId == id).Select(a => a.Key).ToList()) _annotations.Remove(key);
        }
        Record($"DeleteLayer({id})");
    }

    public void Reset(string context, bool removeContext = false)
    {
        lock (_lock)
        {
            // Annotations and selection are cleared for every context, whatever context is named;
            // only the context list is kept per context.
            _annotations.Clear();
            Selected.Clear();
            if (removeContext) Contexts.Remove(context);
        }
        Record($"Reset({context}, {removeContext})");
    }

    public float GetScale(string context)
    {
        // A context with no stored scale reads 1, and a null context shares the entry of the empty
        // name, here and for zoom.
        lock (_lock) return _scales.TryGetValue(context ?? "", out var scale) ? scale : 1f;
    }

    public float GetZoom(string context)
    {
        lock (_lock) return _zooms.TryGetValue(context ?? "", out var zoom) ? zoom : 1f;
    }

    public void ResetZoom(string context)
    {
        lock (_lock) _zooms[context ?? ""] = 1f;
        Record($"ResetZoom({context})");
    }

    public void SetScale(float scale, string context)
    {
        lock (_lock) _scales[context ?? ""] = scale;
        Record($"SetScale({scale}, {context})");
    }

    public void SetEditionContainerAnimationState(bool isMoving, string context) => Record($"SetEditionContainerAnimationState({isMoving}, {context})");

    public void SetContainersAnimationState(bool isMoving, string context) => Record($"SetContainersAnimationState({isMoving}, {context})");

    public object GetPhysicalAnnotation(Guid id, string context)
    {
        lock (_lock) return _annotations.TryGetValue(id, out var entry) ? entry.Annotation : null;
    }

    /// <summary>
    /// The renderer counts the pixels inside an area measure's outline and hands them to its
    /// measure; here they are the outline's surface in stroke units.
    /// </summary>
    public void CountPixelsForArea(CancellationToken ct, Guid id, string context)
    {
        Record($"CountPixelsForArea({id}, {context})");
        var annotation = Mvx.IoCProvider.Resolve<IAnnotationService>().FindAnnotation(id);
        var points = annotation?.Strokes?.FirstOrDefault()?.Points;
        if (annotation?.Measure == null || points == null || ct.IsCancellationRequested) return;
        // Shoelace sum of cross products over the closed outline of the first stroke only. For
        // example, the square (0,0),(10,0),(10,10),(0,10) gives 0+100+100+0 = 200, so an area of
        // 100. Cancellation is checked once, before the loop.
        var twice = 0L;
        for (var i = 0; i < points.Length; i++)
        {
            var next = points[(i + 1) % points.Length];
            twice += (long)points[i].X * next.Y - (long)next.X * points[i].Y;
        }
        annotation.Measure.AreaInPixels = Math.Abs(twice) / 2m;
    }

    public object GetAccessoryPositionRect(AnnotationViewModel annotation) => null;

    public Point GetCenterOfDocumentViewer(string context = "Main")
    {
        // The context is ignored and the canvas is fixed, so the centre is always (960, 540).
        var size = GetCanvasSize(context);
        return new Point(size.Width / 2, size.Height / 2);
    }

    public void SetAnnotationSubElements(Guid id, string groupName, object[] subElements)
    {
        lock (_lock) _subElements[(id, groupName)] = subElements;
        Record($"SetAnnotationSubElements({id}, {groupName}, {subElements?.Length ?? 0})");
    }

    public void DrawAnnotationSubElements(Guid id, string groupName, bool isVisible) => Record($"DrawAnnotationSubElements({id}, {groupName}, {isVisible})");

    public void RedrawAll(string context = "Main") => Record($"RedrawAll({context})");

    public bool IsAnnotationInsideContainer(AnnotationViewModel annotation, string context)
    {
        lock (_lock) return _annotations.ContainsKey(annotation.Id);
    }

    /// <summary>The canvas the stand-in pretends to draw on: a 1920x1080 view.</summary>
    public Size GetCanvasSize(string context) => new Size(1920, 1080);
}
