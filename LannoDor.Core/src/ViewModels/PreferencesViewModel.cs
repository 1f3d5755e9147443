/*
 * Builds the preferences list and loads the stored values asynchronously, then writes back on
 * close each setting whose value differs from its loaded baseline. Start creates every item with a
 * placeholder value and adds a subset to PreferencesItems depending on form factor and platform.
 * It then starts LoadSettingsAsync without awaiting it. That load replaces the placeholders with
 * stored values, records each as an _initial baseline and enables items as their data arrives.
 * Initialize and CloseCommand both await the same load task, so nothing is compared against
 * half-loaded baselines. Labels are localized again each time the view reappears.
 */
using MvvmCross.Commands;
using MvvmCross.Exceptions;
using LannoDor.Client.Entities;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Preferences;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels
{
    public class PreferencesViewModel
        : BasePreferencesViewModel
    {
        private readonly ILannoDorFileDownloadCache _downloadCacheService;
        private readonly IBiometricAuthenticationService _biometricService;
        private readonly ProjectService _projectService;
        /// <summary>
        /// Read once at construction; null or Guid.Empty both make IsInProject false.
        /// </summary>
        private readonly Guid? _projectId;
        /// <summary>
        /// Assigned in Start; Initialize and CloseCommand await it, so Start must have run first.
        /// </summary>
        private Task _loadSettingsTask = null!;

        public string Title => Localize("preferences_title");
        public bool IsInProject => _projectId.HasValue && _projectId.Value != Guid.Empty;

        /// <summary>
        /// Baselines for change detection on close. The first three come synchronously from the
        /// account in Start, and the rest are filled by LoadSettingsAsync.
        /// </summary>
        bool _initialDocumentNavValue;
        bool _initialNewMarkupsArePublicValue;
        bool _initialNewLayersArePublicValue;
        bool _initialDisplayDescriptionItemValue;
        bool _initialShowSidebarValue;
        bool _initialUseCellDataValue;
        bool _initialUseBiometricLoginValue;
        bool _initialShowMoveHandleValue;
        int _initialStraightLineDrawingSensitivityValue;

        public PreferencesViewModel(
            ILannoDorFileDownloadCache downloadCacheService,
            IBiometricAuthenticationService biometricService,
            ProjectService projectService,
            ProjectBrowseService browseService)
        {
            _downloadCacheService = downloadCacheService;
            _biometricService = biometricService;
            _projectService = projectService;
            _projectId = browseService.GetCurrentProjectId();
        }

        private PreferencesItem? _documentNavItem;
        private PreferencesItem? _newMarkupsArePublicItem;
        private PreferencesItem? _newLayersArePublicItem;
        private PreferencesItem? _displayDescriptionItem;
        private PreferencesItem? _showSidebar;
        private PreferencesItem? _maxCacheItem;
        private PreferencesItem? _useCellData;
        private PreferencesItem? _useBiometricLogin;
        private PreferencesItem? _showMoveHandle;
        private PreferencesItem? _straightLineDrawingSensitivity;

        public override void Start()
        {
            // WPF keeps its document navigation flag in a separate account property.
            _initialDocumentNavValue = DeviceInfo.IsWPF() ? AccountService.Account.DocumentWPFNavigationVisible : AccountService.Account.DocumentNavigationVisible;
            _initialNewMarkupsArePublicValue = AccountService.Account.NewMarkupsArePublic;
            _initialNewLayersArePublicValue = AccountService.Account.NewLayersArePublic;

            _documentNavItem = new PreferencesItem(_initialDocumentNavValue)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "showDocNavigationArrows"
            };
            // Disabled inside a project until LoadSettingsAsync reads the project's policy.
            _newMarkupsArePublicItem = new PreferencesItem(_initialNewMarkupsArePublicValue)
            {
                IsBoolean = true,
                IsEnabled = !IsInProject,
                AccessibilityIdentifier = "newMarkupsArePublic"
            };
            _newLayersArePublicItem = new PreferencesItem(_initialNewLayersArePublicValue)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "newLayersArePublic"
            };
            // Shows a "-- GB" placeholder and stays disabled until the real cache size is loaded;
            // tapping it runs NavigateToCachePreferences.
            _maxCacheItem = new PreferencesItem("-- " + Localize("GB"))
            {
                Action = () => NavigateToCachePreferences.ExecuteIfPossible(),
                IsEnabled = false,
                AccessibilityIdentifier = "maxCacheSize"
            };
            _useCellData = new PreferencesItem(false)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "useCellularDataToSync"
            };
            // Stays disabled unless LoadSettingsAsync finds a cookie-based server and biometric
            // hardware.
            _useBiometricLogin = new PreferencesItem(false)
            {
                IsBoolean = true,
                IsEnabled = false,
                AccessibilityIdentifier = "useTouchID"
            };
            _displayDescriptionItem = new PreferencesItem(false)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "displaySheetDescriptionsInListView"
            };
            _showSidebar = new PreferencesItem(false)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "showMarkupSidebar"
            };
            _showMoveHandle = new PreferencesItem(true)
            {
                IsBoolean = true,
                AccessibilityIdentifier = "showMarkupMoveHandle"
            };
            // Integer setting limited to 0–10; the placeholder 4 is replaced by the stored value
            // and the item is enabled once it loads.
            _straightLineDrawingSensitivity = new PreferencesItem(4)
            {
                IsInteger = true,
                MinIntegerValue = 0,
                MaxIntegerValue = 10,
                IsEnabled = false,
                AccessibilityIdentifier = "deviationConvertStrokeToLine"
            };

            // Must come after every item is created, because RefreshPreferencesLabels dereferences
            // each item field.
            RefreshPreferencesLabels();

            PreferencesItems.Add(_newMarkupsArePublicItem);
            PreferencesItems.Add(_newLayersArePublicItem);
            PreferencesItems.Add(_showSidebar);
            PreferencesItems.Add(_showMoveHandle);

            // These two items are hidden on desktop but are still loaded and compared on close.
            if (DeviceInfo.FormFactor != FormFactor.Desktop)
            {
                PreferencesItems.Add(_documentNavItem);
                PreferencesItems.Add(_displayDescriptionItem);
            }

            PreferencesItems.Add(_useCellData);

            if (!DeviceInfo.IsWPF())
                PreferencesItems.Add(_useBiometricLogin);

            PreferencesItems.Add(_straightLineDrawingSensitivity);
            PreferencesItems.Add(_maxCacheItem);

            // Not awaited, so Start returns at once while the values load in the background.
            _loadSettingsTask = LoadSettingsAsync();

            base.Start();
        }

        private async Task LoadSettingsAsync()
        {
            var maxCache = await _downloadCacheService.GetMaxCache().SafeOrDefault(0);
            await _maxCacheItem!.SetValue($"{maxCache} {Localize("GB")}");
            _maxCacheItem.IsEnabled = true;

            // Take(1) lets the await finish with the first emitted value instead of waiting for
            // the observable sequence to complete.
            _initialDisplayDescriptionItemValue = await AccountService.GetAndObserveDisplayDescriptionInList().Take(1);
            await _displayDescriptionItem!.SetValue(_initialDisplayDescriptionItemValue);
            _displayDescriptionItem.IsEnabled = true;

            _initialShowSidebarValue = await AccountService.GetAndObserveShowSidebar().Take(1);
            await _showSidebar!.SetValue(_initialShowSidebarValue);
            _showSidebar.IsEnabled = true;

            _initialShowMoveHandleValue = await AccountService.GetAndObserveShowAnnotationMoveHandle().Take(1);
            await _showMoveHandle!.SetValue(_initialShowMoveHandleValue);
            _showMoveHandle.IsEnabled = true;

            _initialUseCellDataValue = await AccountService.GetAndObserveUseCellData().Take(1);
            await _useCellData!.SetValue(_initialUseCellDataValue);

            // Inside a project, a set DisablePublicDefaultLayer disables the markups item and
            // forces it to false. CloseCommand then ignores this item.
            if (IsInProject)
            {
                var projectFull = await _projectService.GetProject(_projectId!.Value, true);
                _newMarkupsArePublicItem!.IsEnabled = !projectFull.DisablePublicDefaultLayer;
                if (!_newMarkupsArePublicItem.IsEnabled)
                    await _newMarkupsArePublicItem.SetValue(false);
            }

            var useBiometricLogin = _useBiometricLogin!;
            var isUsingCookies = _authorizationServerService.CurrentAuthorizationServer.UsesCookies;
            // The && short-circuits, so biometric hardware is queried only when the server uses
            // cookies; otherwise the item stays disabled with its false placeholder.
            useBiometricLogin.IsEnabled = isUsingCookies && await _biometricService.IsBiometricHardwareAvailable();

            if (useBiometricLogin.IsEnabled)
            {
                // A missing stored preference becomes false.
                _initialUseBiometricLoginValue = (await AccountService.GetAndObserveUseBiometricLogin().Take(1)).GetValueOrDefault();
                await useBiometricLogin.SetValue(_initialUseBiometricLoginValue);
                // The validation is attached only when biometrics is available, and only after the
                // stored value has been applied.
                useBiometricLogin.EnablingValidation = GetUserPermissionForBiometricUse;
            }

            _initialStraightLineDrawingSensitivityValue = await AccountService.GetStraightLineDrawingSensitivity();
            await _straightLineDrawingSensitivity!.SetValue(_initialStraightLineDrawingSensitivityValue);
            _straightLineDrawingSensitivity.IsEnabled = true;
        }

        /// <summary>
        /// Switching biometrics on succeeds only if setup for the account email returns true;
        /// switching it off is always allowed. newValue must be a bool.
        /// </summary>
        private async Task<bool> GetUserPermissionForBiometricUse(object newValue)
        {
            if ((bool)newValue)
            {
                return await _biometricService.SetupBiometricLogin(AccountService.Account.Email!);
            }
            else
            {
                return true;
            }
        }

        public override async Task Initialize()
        {
            await base.Initialize();
            // Holds initialization open until the stored values have loaded.
            await _loadSettingsTask;
            await base.Initialize();
        }

        /// <summary>
        /// The first appearance is skipped because Start already set the labels and the load fills
        /// in the cache size. Later appearances, such as after the cache settings screen, re-read
        /// both.
        /// </summary>
        public override async void ViewWillAppear(bool isFirstTime)
        {
            if (!isFirstTime)
            {
                await RefreshPreferences().Safe();
                await RaisePropertyChanged(() => TextSource);
            }
        }

        private async Task RefreshPreferences()
        {
            RefreshPreferencesLabels();
            var maxCacheValue = await _downloadCacheService.GetMaxCache().SafeOrDefault(0);
            await _maxCacheItem!.SetValue($"{maxCacheValue} {Localize("GB")}");
        }

        private void RefreshPreferencesLabels()
        {
            _documentNavItem!.Name = Localize("preferences_item_name_documentnavigation");
            _newMarkupsArePublicItem!.Name = Localize("preferences_item_name_newmarkupsarepublic");
            _newLayersArePublicItem!.Name = Localize("preferences_item_name_newlayersarepublic");
            _maxCacheItem!.Name = Localize("preferences_item_name_maxcache");
            _displayDescriptionItem!.Name = Localize("preferences_item_name_displaydescription");
            _showSidebar!.Name = Localize("preferences_item_name_showsidebar");
            _showMoveHandle!.Name = Localize("preferences_item_name_showmovehandle");
            _useCellData!.Name = Localize("preferences_item_name_usecelldata");
            // The localized label is a format string filled with the service's description of the
            // device's biometric method.
            _useBiometricLogin!.Name = string.Format(Localize("preferences_item_name_usebiometriclogin"), _biometricService.GetLocalizedBiometricDescription());
            _straightLineDrawingSensitivity!.Name = Localize("preferences_item_name_straightlinetolerance");
        }

        ICommand? _navigateToCachePreferences;
        /// <summary>
        /// Created lazily on first use; it reads the current maximum cache and passes it as the
        /// parameter when showing CacheSettingsViewModel.
        /// </summary>
        private ICommand NavigateToCachePreferences => _navigateToCachePreferences ??= new MvxAsyncCommand(async () =>
        {
            var maxCache = await _downloadCacheService.GetMaxCache();
            ShowViewModel<CacheSettingsViewModel, double>(maxCache);
        });

        ICommand? _closeCommand;
        public override ICommand CloseCommand => _closeCommand ??= new MvxAsyncCommand(async () =>
        {
            // Without this wait, baselines still at default false could be compared with
            // placeholder values, which would send spurious updates.
            await _loadSettingsTask;

            // The three account flags are sent together in one call when any of them differs. The
            // markups flag counts only while its item is enabled, so a value forced by the project
            // never triggers an update on its own.
            if (_initialDocumentNavValue != (bool)_documentNavItem!.Value!
                || _initialNewLayersArePublicValue != (bool)_newLayersArePublicItem!.Value!
                || (_newMarkupsArePublicItem!.IsEnabled && _initialNewMarkupsArePublicValue != (bool)_newMarkupsArePublicItem.Value!))
            {
                // FireAndForget lets the screen close without waiting for the save; each later
                // setter follows the same pattern.
                AccountService.UpdateAccountSettings((bool)_documentNavItem.Value,
                                            (bool)_newMarkupsArePublicItem.Value,
                                            (bool)_newLayersArePublicItem.Value)
                    .FireAndForget();
            }

            if (_initialDisplayDescriptionItemValue != (bool)_displayDescriptionItem!.Value!)
            {
                AccountService.SetDisplayDescriptionInList((bool)_displayDescriptionItem!.Value!).FireAndForget();
            }

            if (_initialShowSidebarValue != (bool)_showSidebar!.Value!)
            {
                AccountService.SetShowSidebar((bool)_showSidebar.Value!).FireAndForget();
            }

            if (_initialShowMoveHandleValue != (bool)_showMoveHandle!.Value!)
            {
                AccountService.SetShowAnnotationMoveHandle((bool)_showMoveHandle!.Value!).FireAndForget();
            }

            if (_initialUseCellDataValue != (bool)_useCellData!.Value!)
            {
                AccountService.SetUseCellData((bool)_useCellData.Value!).FireAndForget();
            }

            // The null check guards the bool cast.
            if (_useBiometricLogin!.Value is not null && _initialUseBiometricLoginValue != (bool)_useBiometricLogin.Value)
            {
                AccountService.SetUseBiometricLogin((bool)_useBiometricLogin.Value).FireAndForget();
            }

            // The sensitivity is an integer, so it is compared and saved as int.
            if (_initialStraightLineDrawingSensitivityValue != (int)_straightLineDrawingSensitivity!.Value!)
            {
                AccountService.SetStraightLineDrawingSensitivity((int)_straightLineDrawingSensitivity.Value!).FireAndForget();
            }

            // Called after every changed setting has been dispatched.
            Close(null!);
        });
    }
}
