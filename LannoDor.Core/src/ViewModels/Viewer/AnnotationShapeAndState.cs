/*
 * Pairs an annotation tool state with an annotation type as one value.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.ViewModels.Viewer;

public struct AnnotationShapeAndState
{
    public AnnotationToolState State { get; set; }
    public AnnotationType AnnotationType { get; set; }
}
