/*
 * Edits the download cache limit and clears the cache. Prepare receives the current limit as
 * MaxCache, and Save writes it to the cache and closes the screen. ClearCache empties the cache
 * and resets project and global sync state under a progress indicator. It then warns when offline,
 * closes, and returns to a fresh home screen.
 */
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using System.Windows.Input;
using LannoDor.Settings;
using MvvmCross.Commands;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class CacheSettingsViewModel : BaseViewModel<double>
    {
        private readonly ILannoDorFileDownloadCache _downloadCache;
        private readonly IProjectSyncService _projectSyncService;
        private readonly GlobalSyncService _globalSyncService;
        private readonly IAsyncAlert _asyncAlert;

        private double _maxCache;
        private ICommand? _save;
        private ICommand? _clearCache;

        public CacheSettingsViewModel(
            ILannoDorFileDownloadCache downloadCache,
            IProjectSyncService projectSyncService,
            GlobalSyncService globalSyncService,
            IAsyncAlert asyncAlert)
        {
            _downloadCache = downloadCache;
            _projectSyncService = projectSyncService;
            _globalSyncService = globalSyncService;
            _asyncAlert = asyncAlert;
        }

        public override void Prepare(double parameter)
        {
            MaxCache = parameter;
        }

        public double MaxCache
        {
            get
            {
                return _maxCache;
            }
            set
            {
                SetProperty(ref _maxCache, value);
            }
        }

        public ICommand Save
        {
            get
            {
                // Both commands are created on first access and then reused, so bindings always
                // get the same instance.
                return _save ?? (_save = new MvxAsyncCommand(async () =>
                {
                    // The limit is applied before Close, so the screen stays open if SetMaxCache
                    // throws.
                    await _downloadCache.SetMaxCache(MaxCache);
                    await NavigationService.Close(this);
                }));
            }
        }

        public ICommand ClearCache
        {
            get
            {
                return _clearCache ?? (_clearCache = new MvxAsyncCommand(async () =>
                {
                    using (Progress())
                    {
                        // Clear cache, then scope full re-sync on next pull
                        await _downloadCache.ClearCache();
                        await _projectSyncService.ForceCompleteSync();
                        await _globalSyncService.ResetSyncContexts();
                    }

                    // The progress scope has already ended here, so the offline alert appears
                    // after the loading indicator has been released.
                    if (!ConnectivityService.IsConnected)
                    {
                        //Alert if offline
                        await _asyncAlert.ShowSystem(Localize("cachesettings_clearcache"), Localize("clearcache_fullsync_offline"), Localize("ok"));
                    }

                    await NavigationService.Close(this);
                    // HomeViewModel is shown with the back stack cleared, so no earlier screen
                    // stays on the stack.
                    ShowViewModelAndClearTop<HomeViewModel>();
                }));
            }
        }
    }
}
