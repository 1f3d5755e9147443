// Stands for the platform's setup (what the iOS, Android and desktop hosts do at launch): a new
// IoC container with the MvvmCross pieces and every platform stand-in registered, then
// `new App().Initialize()` and the AppStart that App registered. The example and the tests both
// start through it.
using System.Net;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using Microsoft.Maui.Networking;
using LannoDor.Core;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using IDeviceInfo = LannoDor.Core.Services.IDeviceInfo;
using LannoDor.Database;
using LannoDor.PlatformIntegrations;

namespace LannoDor.Platform;

public class Setup
{
    /// <param name="dataFolder">The folder under which the app keeps its databases, caches and files; a second start on the same folder finds what the first one kept.</param>
    public Setup(string dataFolder)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        Storage = new StorageLocationService(DataFolder);
        DeviceInfo = new DeviceInfo(Storage);
    }

    public string DataFolder { get; }
    public StorageLocationService Storage { get; }
    public DeviceInfo DeviceInfo { get; }
    public Presenter Presenter { get; } = new();
    public Connectivity Connectivity { get; } = new();
    public MainThreadDispatcher MainThread { get; } = new();
    public AsyncAlert Alert { get; } = new();
    public AsyncToast Toast { get; } = new();
    public LoadingOverlay LoadingOverlay { get; } = new();
    public OidcBrowser Browser { get; } = new();
    public InAppBillingService Billing { get; } = new();
    public AnnotationManager AnnotationManager { get; } = new();
    public ContextMenuService ContextMenu { get; } = new();
    public TombstoneService Tombstone { get; } = new();
    public SessionManager Session { get; } = new();
    public PlatformNotificationService Notifications { get; } = new();
    public CustomFormsService CustomForms { get; } = new();
    public App? App { get; private set; }

    /// <summary>Registers everything, runs App.Initialize, then starts the registered AppStart, which shows the first screen.</summary>
    public async Task<IMvxViewModel?> Start()
    {
        Initialize();
        await Mvx.IoCProvider.Resolve<IMvxAppStart>().StartAsync();
        return Presenter.Current;
    }

    /// <summary>The registrations and App.Initialize, without starting.</summary>
    public void Initialize()
    {
        var ioc = new MvxIoCContainer();
        Mvx.IoCProvider = ioc;

        // What MvvmCross's own setup registers.
        ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(MainThread);
        ioc.RegisterSingleton<IMvxViewPresenter>(Presenter);
        ioc.LazyConstructAndRegisterSingleton<IMvxNavigationService, MvxNavigationService>();
        ioc.LazyConstructAndRegisterSingleton<IMvxMessenger, MvxMessengerHub>();
        // The app's texts, from its Strings resources, as the platform's setup hands them to the language binders.
        ioc.RegisterSingleton<IMvxTextProvider>(new MvxResxTextProvider(Strings.ResourceManager));

        // The platform's stand-ins.
        ioc.RegisterSingleton<IStorageLocationService>(Storage);
        ioc.RegisterSingleton<IDeviceInfo>(DeviceInfo);
        ioc.RegisterSingleton<ISqliteConnectionFactoryBase>(new LannoDorSqliteConnectionFactory(Path.Combine(Storage.GetPersistentDataPath(), "db")));
        ioc.RegisterSingleton<ISecureStorageService>(new SecureStorageService(Storage.GetPersistentDataPath()));
        ioc.RegisterSingleton<IConnectivity>(Connectivity);
        // App's clients share one handler, which keeps App's cookie jar (registered by Initialize).
        ioc.LazyConstructAndRegisterSingleton<HttpClientHandler>(() => new HttpClientHandler
        {
            CookieContainer = Mvx.IoCProvider.Resolve<CookieContainer>(),
            UseCookies = true,
        });
        ioc.RegisterSingleton<IAsyncAlert>(Alert);
        ioc.RegisterSingleton<IAsyncToast>(Toast);
        ioc.RegisterSingleton<ILoadingOverlay>(LoadingOverlay);
        ioc.RegisterSingleton<INavigationStackService>(Presenter);
        ioc.RegisterSingleton<ITombstoneService>(Tombstone);
        ioc.RegisterSingleton<ISessionManager>(Session);
        ioc.RegisterSingleton<IAnnotationManager>(AnnotationManager);
        ioc.RegisterSingleton<IContextMenuService>(ContextMenu);
        ioc.RegisterSingleton<IInAppBillingService>(Billing);
        ioc.RegisterSingleton<IPlatformNotificationService>(Notifications);
        ioc.RegisterSingleton<ICustomFormsService>(CustomForms);
        ioc.RegisterSingleton<OidcBrowser>(Browser);
        ioc.LazyConstructAndRegisterSingleton<IOidcPlatformService, OidcPlatformService>();
        ioc.LazyConstructAndRegisterSingleton<IFileManager, FileManager>();
        ioc.LazyConstructAndRegisterSingleton<IPhotoManager, PhotoManager>();
        ioc.LazyConstructAndRegisterSingleton<IFileSystemServices, FileSystemServices>();
        ioc.LazyConstructAndRegisterSingleton<ICompressionService, CompressionService>();
        ioc.LazyConstructAndRegisterSingleton<IDeviceIntegrityService, DeviceIntegrityService>();
        ioc.LazyConstructAndRegisterSingleton<IPlatformDownloadService, PlatformDownloadService>();
        ioc.LazyConstructAndRegisterSingleton<IUpdateService, UpdateService>();
        ioc.LazyConstructAndRegisterSingleton<IBiometricAuthenticationService, BiometricAuthenticationService>();
        ioc.LazyConstructAndRegisterSingleton<IAnalyticsService, LimitedAnalyticsService>();

        App = new App();
        ioc.RegisterSingleton<IMvxApplication>(App);
        App.Initialize();
    }

    /// <summary>The service or client registered for T.</summary>
    public T Resolve<T>() where T : class => Mvx.IoCProvider.Resolve<T>();
}
