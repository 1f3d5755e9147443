/*
 * Records an annotation view model along with the layer id it had before a move, both fixed at
 * construction.
 */
using System;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Services.Entities
{
    public class AnnotationLayerMove
    {
        public AnnotationViewModel Annotation { get; }

        public Guid PreviousLayerId { get; }

        public AnnotationLayerMove(AnnotationViewModel annotation, Guid previousLayerId)
        {
            Annotation = annotation;
            PreviousLayerId = previousLayerId;
        }
    }
}
