/*
 * Decides which platform a device runs on from its Platform string, and which features it may
 * offer. The three platform checks feed every Supports method. iOS returns true at once, and WPF
 * and Android await a feature flag from IFeatureService. Any other platform returns false without
 * a query. SupportsWorkflowPins adds a second flag on top of SupportsWorkflows, so the pin flag
 * alone never turns pins on. GetPlatform maps the same three strings onto the Platform enum.
 */
using LannoDor.Client.Entities.Stats;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Settings;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.Extensions
{
    public static class DeviceInfoExtensions
    {
        /// <summary>
        /// Platform checks are exact, case-sensitive string comparisons.
        /// </summary>
        public static bool IsIos(this IDeviceInfo deviceInfo)
        {
            return deviceInfo.Platform == "iOS";
        }

        public static bool IsAndroid(this IDeviceInfo deviceInfo)
        {
            return deviceInfo.Platform == "Android";
        }

        public static bool IsWPF(this IDeviceInfo deviceInfo)
        {
            return deviceInfo.Platform == "WPF";
        }

        /// <summary>
        /// iOS is always supported. WPF and Android need the WorkflowsAndroidWpf flag, with false as
        /// the fallback; any other platform gets false.
        /// </summary>
        public static async Task<bool> SupportsWorkflows(this IDeviceInfo deviceInfo, IFeatureService featureService)
        {
            if (IsIos(deviceInfo))
            {
                return true;
            }

            // For a platform other than WPF or Android this stays false, and featureService is
            // never called.
            var isWPFOrAndroid = IsWPF(deviceInfo) || IsAndroid(deviceInfo);
            if (isWPFOrAndroid)
                isWPFOrAndroid = await featureService.IsFeatureEnabled(FeatureFlags.WorkflowsAndroidWpf)
                                                    .SafeOrDefault(false);

            return isWPFOrAndroid;
        }

        /// <summary>
        /// Uses the same rule as SupportsWorkflows but reads DailyReportsAndroidWpf instead. For
        /// example, an Android device with that flag off returns false, while iOS returns true
        /// without calling featureService.
        /// </summary>
        public static async Task<bool> SupportsDailyReports(this IDeviceInfo deviceInfo, IFeatureService featureService)
        {
            if (IsIos(deviceInfo))
            {
                return true;
            }

            var isWPFOrAndroid = IsWPF(deviceInfo) || IsAndroid(deviceInfo);
            if (isWPFOrAndroid)
                isWPFOrAndroid = await featureService.IsFeatureEnabled(FeatureFlags.DailyReportsAndroidWpf)
                                                    .SafeOrDefault(false);

            return isWPFOrAndroid;
        }

        /// <summary>
        /// Requires workflow support first. The WorkflowPins flag is not queried when workflows are
        /// unsupported.
        /// </summary>
        public static async Task<bool> SupportsWorkflowPins(this IDeviceInfo deviceInfo, IFeatureService featureService)
        {
            var supportsWorkflows = await deviceInfo.SupportsWorkflows(featureService);
            if (!supportsWorkflows)
                return false;

            var supportsWorkflowPins = await featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins)
                                                    .SafeOrDefault(false);

            return supportsWorkflowPins;
        }

        /// <summary>
        /// WPF is checked first; an unrecognised platform string throws NotSupportedException.
        /// </summary>
        public static Platform GetPlatform(this IDeviceInfo deviceInfo)
        {
            if (deviceInfo.IsWPF())
            {
                return Platform.WPF;
            }

            if (deviceInfo.IsIos())
            {
                return Platform.iOS;
            }

            if (deviceInfo.IsAndroid())
            {
                return Platform.Android;
            }

            // Unlike the Supports methods, which return false for an unknown platform, this
            // throws, so callers must handle an unexpected Platform string themselves.
            throw new NotSupportedException();
        }
    }
}
