/*
 * Keeps feature toggles and a developer-mode switch as strings in secure storage, and announces
 * each saved flag on a subject that replays the latest one. Reads parse the stored text back to
 * bool, and the default text is "False", so a missing or unparseable value counts as off. Saving a
 * flag can also switch off one mutually exclusive flag.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Linq;
using System.Threading.Tasks;

using LannoDor.Core.Interfaces;
using LannoDor.Settings;

namespace LannoDor.Core.Services
{
    public class FeatureService : IFeatureService
    {
        private readonly ISecureStorageService _secureStorageService;
        /// <summary>
        /// Replays only the most recent saved flag, so a subscriber that arrives after a save still
        /// receives that one flag.
        /// </summary>
        private readonly ISubject<FeatureFlags> _featureSubject = new ReplaySubject<FeatureFlags>(1);

        public FeatureService(ISecureStorageService secureStorageService)
        {
            _secureStorageService = secureStorageService;
        }

        public void SetDeveloperMode(bool value)
        {
            _secureStorageService.SetValue("stack.developer", value.ToString());
        }

        public async Task<bool> IsDeveloperMode()
        {
            return bool.TryParse(await _secureStorageService.GetValue("stack.developer", bool.FalseString), out bool isDeveloperMode) && isDeveloperMode;
        }

        public async Task<bool> IsFeatureEnabled(FeatureFlags feature)
        {
            var featureDefinition = Features.Definitions.FirstOrDefault(d => d.Identifier == feature);
            if (featureDefinition?.Disabled ?? true)
            {
                return true;
            }
            
            return bool.TryParse(await _secureStorageService.GetValue(feature.ToString(), bool.FalseString), out bool isFeatureToggled) && isFeatureToggled;
        }

        public void SaveFlag(FeatureFlags feature, bool value)
        {
            _secureStorageService.SetValue(feature.ToString(), value.ToString());
            // Subscribers hear about this flag before any mutually exclusive flag is switched off.
            _featureSubject.OnNext(feature);

            var mutuallyExclusiveWith = Features.Definitions.FirstOrDefault(d => d.Identifier == feature)?.MutuallyExclusiveWith;
            if (value && mutuallyExclusiveWith.HasValue)
            {
                // Recurses with false, so the chain stops after one step: saving A as true writes
                // A, notifies A, then writes B as false and notifies B.
                SaveFlag(mutuallyExclusiveWith.Value, false);
            }
        }

        public IObservable<FeatureFlags> ObserveFeatures()
        {
            return _featureSubject;
        }

        public IObservable<bool> ObserveFeature(FeatureFlags feature)
        {
            // Each notification for this flag triggers a fresh storage read through
            // IsFeatureEnabled, so the stored value is reported rather than the saved argument.
            return _featureSubject
                .Where(f => f == feature)
                .SelectMany(async f => await IsFeatureEnabled(f));
        }
    }
}
