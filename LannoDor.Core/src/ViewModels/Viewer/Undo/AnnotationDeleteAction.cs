/*
 * Undo entry for deleted annotations. Undoing restores the held annotations, and redoing removes
 * them again by id, replacing the held array with what the removal returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    public class AnnotationDeleteAction : IUndoableAction
    {
        private readonly IAnnotationService _annotationService;

        /// <summary>
        /// Not readonly, because Redo replaces it, so a later Undo restores only what the last
        /// removal returned.
        /// </summary>
        private Annotation[] _deleted;

        public AnnotationDeleteAction(IAnnotationService annotationService, Annotation[] deleted)
        {
            _annotationService = annotationService;
            _deleted = deleted;
        }

        /// <summary>
        /// Computed on each read, so it follows whatever Redo last stored.
        /// </summary>
        public IReadOnlyCollection<AnnotationType> AnnotationTypes => _deleted.Select(a => a.AnnotationType).ToArray();

        public Task<bool> Undo() => AnnotationRemoval.Restore(_annotationService, _deleted);

        public async Task<bool> Redo()
        {
            _deleted = await AnnotationRemoval.Remove(_annotationService, _deleted.Select(a => a.Id).ToArray());
            
            return _deleted.Any();
        }
    }
}
