using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    /// <summary>
    /// Both methods return false when the action could not be applied; AnnotationTypes lists the
    /// kinds it touches.
    /// </summary>
    public interface IUndoableAction
    {
        public IReadOnlyCollection<AnnotationType> AnnotationTypes { get; }

        /// <summary>
        /// Returns a task that indicates of the task has been undone
        /// </summary>
        Task<bool> Undo();

        /// <summary>
        /// Returns a task that indicates if the task has been redone
        /// </summary>
        Task<bool> Redo();
    }
}
