/*
 * Holds the outcome of a touch on the annotation layer: the touched and modified annotations and
 * whether the touch goes back to the view.
 */
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Services;

public class TouchLayerResult
{
    public bool GiveBackTouchToView { get; set; }
    public IEnumerable<AnnotationViewModel> ModifiedAnnotations { get; set; }
    public IEnumerable<AnnotationViewModel> TouchedAnnotations { get; set; }

    /// <summary>
    /// Reports both sequences as counts together with the flag, on a single line.
    /// </summary>
    public override string ToString()
    {
        return $"TouchedAnnotations: {TouchedAnnotations.Safe().Count()} ModifiedAnnotations: {ModifiedAnnotations.Safe().Count()} GiveBackTouchToView: {GiveBackTouchToView}";
    }
}
