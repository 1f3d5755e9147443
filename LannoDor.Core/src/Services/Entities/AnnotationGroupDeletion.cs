/*
 * Holds an annotation group together with the array of annotations passed with it at deletion,
 * both set once in the constructor.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Services.Entities
{
    public class AnnotationGroupDeletion
    {
        public AnnotationGroup Group { get; }
        public Annotation[] Annotations { get; }

        public AnnotationGroupDeletion(AnnotationGroup group, Annotation[] annotations)
        {
            Group = group;
            Annotations = annotations;
        }
    }
}
