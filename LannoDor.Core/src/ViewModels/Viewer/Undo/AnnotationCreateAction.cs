/*
 * Undo entry for annotations that were just created or pasted. Undoing removes them by id through
 * AnnotationRemoval and keeps the annotations that came back, so redoing can restore exactly
 * those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    public class AnnotationCreateAction : IUndoableAction
    {
        private readonly IAnnotationService _annotationService;
        private readonly Guid[] _annotationIds;

        /// <summary>
        /// Starts as an empty array, so a Redo before any Undo passes an empty array to Restore
        /// rather than null.
        /// </summary>
        private Annotation[] _removed = new Annotation[0];

        public AnnotationCreateAction(IAnnotationService annotationService, Annotation[] created)
            : this(annotationService, created.Select(a => a.Id).ToArray(), created.Select(a => a.AnnotationType).ToArray())
        {
        }

        public AnnotationCreateAction(IAnnotationService annotationService, AnnotationViewModel[] pasted)
            : this(annotationService, pasted.Select(a => a.Id).ToArray(), pasted.Select(a => a.AnnotationType).ToArray())
        {
        }

        /// <summary>
        /// Both public constructors reduce their input to parallel arrays of ids and types, so only
        /// the ids are kept for removal.
        /// </summary>
        private AnnotationCreateAction(IAnnotationService annotationService, Guid[] annotationIds, AnnotationType[] annotationTypes)
        {
            _annotationService = annotationService;
            _annotationIds = annotationIds;
            AnnotationTypes = annotationTypes;
        }

        public IReadOnlyCollection<AnnotationType> AnnotationTypes { get; }

        public async Task<bool> Undo()
        {
            _removed = await AnnotationRemoval.Remove(_annotationService, _annotationIds);

            // Undo counts as done only when the removal returned at least one annotation.
            return _removed.Any();
        }

        public Task<bool> Redo() => AnnotationRemoval.Restore(_annotationService, _removed);
    }
}
