/*
 * Records a change to one annotation property as before and after annotation arrays, stored as
 * given. MergeKey is optional and stays null when no key is passed.
 */
using LannoDor.Client.Entities;
using Anno = LannoDor.Client.Entities.Annotation;

namespace LannoDor.Core.Services.Entities
{
    public class AnnotationPropertyChange
    {
        public AnnotationProperty Property { get; }
        public Anno[] Before { get; }
        public Anno[] After { get; }

        public string MergeKey { get; }

        public AnnotationPropertyChange(AnnotationProperty property, Anno[] before, Anno[] after, string mergeKey = null)
        {
            Property = property;
            Before = before;
            After = after;
            MergeKey = mergeKey;
        }
    }
}
