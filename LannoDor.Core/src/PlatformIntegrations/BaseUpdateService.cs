/*
 * Subclasses state whether updates are supported. By default, the update check reports false and
 * Update does nothing.
 */
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public abstract class BaseUpdateService : IUpdateService
    {
    	/// <summary>
    	/// BehaviorSubject starts at false and replays its latest value, so late subscribers still
    	/// see a received upgrade requirement.
    	/// </summary>
    	readonly ISubject<bool> _upgradeRequiredSubject = new BehaviorSubject<bool>(false);

        public abstract bool SupportUpdate { get; }
        public abstract bool SupportInAppUpdateCheck { get; }

        public virtual Task<bool> CheckForUpdate() => Task.FromResult(false);

        public virtual Task Update() => Task.CompletedTask;

        public IObservable<bool> GetAndObserveUpgradeRequired() => _upgradeRequiredSubject;

        public void SetUpgradeRequiredReceived()
        {
            _upgradeRequiredSubject.OnNext(true);
        }
    }
}
