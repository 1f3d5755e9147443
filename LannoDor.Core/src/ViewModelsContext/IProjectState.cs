using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModelsContext
{
    /// <summary>
    /// Used to maintain the current workflow in
    /// different view models
    /// </summary>
    public interface IProjectState<T> where T : class, IKeyObject
    {
        Task Load(Guid projectId);

        /// <summary>
        /// Get and Find both look up by id; their behavior for a missing id is left to
        /// implementations.
        /// </summary>
        T Get(Guid id);

        T Find(Guid id);

        /// <summary>
        /// Emits items as they change.
        /// </summary>
        IObservable<T> Observe();

        T[] List();

        void ResetContext();
    }
}
