/*
 * Declares control of background sync: status observables, manual sync requests, per-project sync
 * with an optional throttle bypass, suspending and resuming a project, and stopping or resetting
 * sync state.
 */
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IGlobalSyncService
    {
        IObservable<bool> ObserveSyncHasProjectStructureUpdates();
        IObservable<SyncStatus> GetAndObserveSyncStatus(bool trim = true);
        /// <summary>
        /// Returns void, so the caller cannot await it. Only SyncProject gives back a bool result.
        /// </summary>
        void RequestManualSync(bool syncProjectStructure, bool syncCurrentProject = false, bool ignoreThrottle = false);
        IObservable<SyncStatus> GetAndObserveGlobalSyncStatus();
        Task<bool> SyncProject(Guid projectId, bool ignoreThrottle = false);
        void StopSyncTimer();
        Task ResetSyncContexts();
        Task SuspendProjectSync(Guid projectId);
        Task ResumeProjectSync(Guid projectId);
        void ResetProjectSync();
    }
}
