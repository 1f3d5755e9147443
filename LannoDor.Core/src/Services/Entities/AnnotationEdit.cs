/*
 * Pairs an annotation's state before and after a single edit, fixed at construction.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
    public class AnnotationEdit
    {
        public Annotation Before { get; }
        public Annotation After { get; }

        public AnnotationEdit(Annotation before, Annotation after)
        {
            Before = before;
            After = after;
        }
    }
}
