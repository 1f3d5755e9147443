/*
 * Undoes and redoes the deletion of a count or measure group together with its annotations. Undo
 * restores the group through the annotation service. Redo removes the group again and keeps the
 * annotations the service returns, so the next undo restores that latest set.
 */
namespace LannoDor.Core.ViewModels.Viewer.Undo
{
	using LannoDor.Client.Entities;
	using LannoDor.Client.Entities.Annotations;
	using LannoDor.Core.Interfaces;
	using LannoDor.Core.Services.Entities;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	public class AnnotationGroupDeleteAction : IUndoableAction
	{
		private readonly IAnnotationService _annotationService;
		private readonly AnnotationGroup _group;
		private Annotation[] _annotations;

		public AnnotationGroupDeleteAction(IAnnotationService annotationService, AnnotationGroupDeletion deletion)
		{
			_annotationService = annotationService;
			_group = deletion.Group;
			_annotations = deletion.Annotations;
		}

		public IReadOnlyCollection<AnnotationType> AnnotationTypes
			=> _annotations.Select(a => a.AnnotationType).ToArray();

		public async Task<bool> Undo()
		{
			HashSet<Guid> activeLayerIds = await _annotationService.GetActiveLayerIds(_annotations.Select(a => a.LayerId).Append(_group.LayerId));
			// Undo fails when the group's own layer is no longer active; annotations on other
			// inactive layers are left out instead.
			if (!activeLayerIds.Contains(_group.LayerId))
			{
				return false;
			}

			return await _annotationService.RestoreCountOrMeasureGroup(_group, _annotations.Where(a => activeLayerIds.Contains(a.LayerId)).ToArray());
		}

		public async Task<bool> Redo()
		{
			Annotation[] removed = await _annotationService.RemoveCountOrMeasureGroup(_group.Id);
			// Null means nothing was removed, so the earlier annotations are kept for the next
			// undo.
			if (removed == null)
			{
				return false;
			}

			_annotations = removed;

			return true;
		}
	}
}
