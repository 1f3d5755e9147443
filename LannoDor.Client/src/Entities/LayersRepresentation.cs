using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The layers, annotations and annotation groups of one or more documents changed since what
    /// was asked for; RequestDate is where to ask from next time.
    /// </summary>
    public class LayersRepresentation
    {
        public List<Layer> Layers { get; set; } = new List<Layer>();

        public List<Annotation> Annotations { get; set; } = new List<Annotation>();

        public List<AnnotationGroup> AnnotationGroups { get; set; } = new List<AnnotationGroup>();

        public DateTimeOffset RequestDate { get; set; }
    }

    /// <summary>
    /// The layers, annotations and annotation groups changed on the device, sent in one request.
    /// </summary>
    public class LayersUpdateObject
    {
        public LayersUpdateObject()
        {
        }

        public LayersUpdateObject(IEnumerable<Layer> layers, IEnumerable<Annotation> annotations, IEnumerable<AnnotationGroup> annotationGroups)
        {
            Layers = layers?.ToList() ?? new List<Layer>();
            Annotations = annotations?.ToList() ?? new List<Annotation>();
            AnnotationGroups = annotationGroups?.ToList() ?? new List<AnnotationGroup>();
        }

        public List<Layer> Layers { get; set; } = new List<Layer>();

        public List<Annotation> Annotations { get; set; } = new List<Annotation>();

        public List<AnnotationGroup> AnnotationGroups { get; set; } = new List<AnnotationGroup>();
    }
}
