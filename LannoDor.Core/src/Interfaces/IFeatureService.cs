/*
 * Declares feature-flag access. Reads are asynchronous, writes are synchronous, and two
 * observables report flag changes, one of them as a bool for a single flag.
 */
using LannoDor.Settings;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IFeatureService
    {
        void SetDeveloperMode(bool value);
        Task<bool> IsDeveloperMode();
        Task<bool> IsFeatureEnabled(FeatureFlags feature);
        void SaveFlag(FeatureFlags feature, bool value);
        IObservable<FeatureFlags> ObserveFeatures();
        IObservable<bool> ObserveFeature(FeatureFlags feature);
    }
}
