/*
 * Sets up the application's dependency container at startup and names where the MvvmCross app
 * begins. Initialize first derives three cache folders from the platform storage service. It then
 * registers the database, settings, language binders, HTTP clients, service clients, domain
 * services and the file download cache, most of them as lazy singletons built on their first
 * Resolve. Many services are registered twice, once by interface and once by concrete type, with
 * the concrete key resolving the interface so both names return one instance. Three private
 * helpers build HttpClients through one shared method that chains delegating handlers in front of
 * a container-supplied HttpClientHandler, each aimed at a base URL read from AppSettings.
 */
using System;
using System.Net;
using System.Net.Http;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.Plugins.DownloadCache;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.FileDownloaderEx;
using LannoDor.Core.Http;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Core.ViewModels;
using LannoDor.Database;
using LannoDor.Database.Services;
using LannoDor.Logging;
using LannoDor.Settings;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Services.Takeoffs;
using LannoDor.Core.Interfaces.Takeoffs;

namespace LannoDor.Core
{
    /// <summary>
    /// MvvmCross application class; the framework calls Initialize to fill the container and
    /// CreateDefaultViewModelLocator to obtain the view model locator, and the only state it keeps
    /// is the three cache paths.
    /// </summary>
    public class App : MvxApplication
    {
        /// <summary>
        /// The three cache paths all sit under the platform cache directory; they are set at the
        /// top of Initialize and read only when the download cache is constructed near its end.
        /// </summary>
        private string _imageCachePath;
        private string _printCachePath;
        private string _shareCacheFolder;

        public App()
        {
        }

        /// <summary>
        /// Only the cache paths, the download cache and the downloader are created while this runs;
        /// every other registration stores a type or factory and builds the object on its first
        /// Resolve, so a missing dependency surfaces at that later point rather than here.
        /// </summary>
        public override void Initialize()
        {
            // Resolve throws when the type is not registered, so the platform setup must register
            // IStorageLocationService before Initialize runs. For example, a cache path of
            // "/data/cache" yields "/data/cache/image_cache", "/data/cache/print_cache" and
            // "/data/cache/share_cache".
            string cacheFolder = Mvx.IoCProvider.Resolve<IStorageLocationService>().GetCacheDataPath();
            _imageCachePath = System.IO.Path.Combine(cacheFolder, "image_cache");
            _printCachePath = System.IO.Path.Combine(cacheFolder, "print_cache");
            _shareCacheFolder = System.IO.Path.Combine(cacheFolder, "share_cache");

            // database
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDatabaseService>(() =>
            {
                // These lookups run inside the factory, only when IDatabaseService is first
                // resolved, so the connection factory and device info need to be registered by
                // then rather than by the time Initialize runs; FTSVersion is handed to
                // DatabaseService as it stands.
                var sqliteConnectionFactory = Mvx.IoCProvider.Resolve<ISqliteConnectionFactoryBase>();
                var deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
                return new DatabaseService(sqliteConnectionFactory, deviceInfo.FTSVersion);
            });


            // settings
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAppSettings, AppSettings>();
            // Aliases the concrete AppSettings key to the IAppSettings singleton so both keys
            // yield one object; the as cast gives null if IAppSettings is ever bound to another
            // type. The HTTP client helpers below resolve AppSettings, not IAppSettings, to read
            // their URLs.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AppSettings>(() => Mvx.IoCProvider.Resolve<IAppSettings>() as AppSettings);

            // language
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxPluralLanguageBinder>(() => new MvxPluralLanguageBinder("", ""));
            // IMvxLanguageBinder hands back the same plural binder instance, so code asking for
            // either interface shares one binder.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>());

            // app context
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<CookieContainer, CookieContainer>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IContextManager, ContextManager>();

            // This factory form is also lazy, so ConstructApiHttpClient runs only when HttpClient
            // is first resolved, and AppSettings plus every handler type it constructs must
            // resolve at that moment. Only this API client is the container's HttpClient; the
            // stats and agent clients below are built inside their own factories and never
            // registered under HttpClient.
            Mvx.IoCProvider.RegisterSingleton<HttpClient>(() => this.ConstructApiHttpClient());
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxJsonConverter, LannoDorMvxJsonConverter>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AuthorizationServerServiceClient, AuthorizationServerServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<CookiesAuthenticationServiceClient, CookiesAuthenticationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AccountServiceClient, AccountServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IOrganizationServiceClient, OrganizationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<OrganizationServiceClient>(() => Mvx.IoCProvider.Resolve<IOrganizationServiceClient>() as OrganizationServiceClient);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ICustomFormServiceClient, CustomFormServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ICustomFormService, CustomFormService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AnnotationServiceClient, AnnotationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IProjectServiceClient, ProjectServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<SupportServiceClient, SupportServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDocumentServiceClient, DocumentServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ApplicationServiceClient, ApplicationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IIssueTrackingServiceClient, IssueTrackingServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ResourceServiceClient, ResourceServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<FavoriteServiceClient, FavoriteServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IGenericClient, GenericClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<UserResourceClient, UserResourceClient>();
            // StatsServiceClient receives its own HttpClient pointed at StatsUrl, with only the
            // logging and stats handlers, instead of the shared API client.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<StatsServiceClient>(() => new StatsServiceClient(this.ConstructStatsHttpClient()));
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAgentServiceClient>(() =>
            {
                // Despite its name, handler holds a complete HttpClient aimed at StackAgentUrl,
                // and AgentServiceClient receives that client directly.
                var handler = ConstructAgentHttpClient();
                return new AgentServiceClient(handler);
            });
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAgentService, AgentService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<StatsAuthorizationServiceClient, StatsAuthorizationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INotificationServiceClient, NotificationServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<InAppPurchaseClient, InAppPurchaseClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDailyReportClient, DailyReportClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWorkflowClient, WorkflowClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISmartPathClient, SmartPathClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPlanClient, PlanClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAnalyticsServiceClient, AnalyticsServiceClient>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IConnectivityService, CrossConnectivityService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFeedbackService, LannoDor.Services.FeedbackService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISupportService, SupportService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAuthorizationServerService, AuthorizationServerService>();
            // Same aliasing as for AppSettings: the concrete key resolves the interface and casts
            // it, so both keys return the one AuthorizationServerService, or null for the concrete
            // key if the interface is bound to a different type.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AuthorizationServerService>(() => Mvx.IoCProvider.Resolve<IAuthorizationServerService>() as AuthorizationServerService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<OidcService, OidcService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ICookiesAuthenticationService, CookiesAuthenticationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IIssueTrackingService, IssueTrackingService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IssueTrackingService>(() => Mvx.IoCProvider.Resolve<IIssueTrackingService>() as IssueTrackingService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IOrganizationService, OrganizationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<OrganizationService>(() => Mvx.IoCProvider.Resolve<IOrganizationService>() as OrganizationService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IProjectService, ProjectService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ProjectService>(() => Mvx.IoCProvider.Resolve<IProjectService>() as ProjectService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFolderService, FolderService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDocumentService, DocumentService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DocumentService>(() => Mvx.IoCProvider.Resolve<IDocumentService>() as DocumentService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DocumentFilterService, DocumentFilterService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAccountService, AccountService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AccountService>(() => Mvx.IoCProvider.Resolve<IAccountService>() as AccountService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<SupportService, SupportService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDocumentSettingService, DocumentSettingService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IProjectSyncService, ProjectSyncService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ThumbnailSyncService, ThumbnailSyncService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IProjectBrowseService, ProjectBrowseService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ProjectBrowseService>(() => Mvx.IoCProvider.Resolve<IProjectBrowseService>() as ProjectBrowseService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<SearchService, SearchService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IHyperlinkService, HyperlinkService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<HyperlinkService>(() => Mvx.IoCProvider.Resolve<IHyperlinkService>() as HyperlinkService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISmartlinkService, SmartlinkService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<SmartlinkService>(() => Mvx.IoCProvider.Resolve<ISmartlinkService>() as SmartlinkService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<MergeCalloutsService, MergeCalloutsService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMatchCalloutsService, MatchCalloutsService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<MatchCalloutsService>(() => Mvx.IoCProvider.Resolve<IMatchCalloutsService>() as MatchCalloutsService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAnnotationService, AnnotationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AnnotationService>(() => Mvx.IoCProvider.Resolve<IAnnotationService>() as AnnotationService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFavoriteService, FavoriteService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<FavoriteService>(() => Mvx.IoCProvider.Resolve<IFavoriteService>() as FavoriteService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFavoriteQueryService, FavoriteQueryService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<FavoriteQueryService>(() => Mvx.IoCProvider.Resolve<IFavoriteQueryService>() as FavoriteQueryService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<CacheService, CacheService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IApplicationService, ApplicationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ApplicationService>(() => Mvx.IoCProvider.Resolve<IApplicationService>() as ApplicationService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IExportService, ExportService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ExportService>(() => Mvx.IoCProvider.Resolve<IExportService>() as ExportService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DocumentOrientationService, DocumentOrientationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ModalFolderNavigationService, ModalFolderNavigationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<AzureBlobStorage, AzureBlobStorage>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IGlobalSyncService, GlobalSyncService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<GlobalSyncService>(() => Mvx.IoCProvider.Resolve<IGlobalSyncService>() as GlobalSyncService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPhotoService, PhotoService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<PhotoService>(() => Mvx.IoCProvider.Resolve<IPhotoService>() as PhotoService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IResourceService, ResourceService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ResourceSyncService, ResourceSyncService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IStampService, StampService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<StampService>(() => Mvx.IoCProvider.Resolve<IStampService>() as StampService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<UserResourceService, UserResourceService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ModalExportDocumentConfigService, ModalExportDocumentConfigService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<SessionService, SessionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISheetTextService, SheetTextService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFolderLayerService, FolderLayerService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMigrationService, MigrationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ICommandFactory, MvxCommandFactory>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDocumentDownloadService, DocumentDownloadService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DocumentDownloadService>(() => Mvx.IoCProvider.Resolve<IDocumentDownloadService>() as DocumentDownloadService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INotificationService, NotificationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<InAppPurchaseService, InAppPurchaseService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<OSSLicenseService, OSSLicenseService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDailyReportService, DailyReportService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IIssuesFilterService, IssuesFilterService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IssuesFilterService>(() => Mvx.IoCProvider.Resolve<IIssuesFilterService>() as IssuesFilterService);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFeatureService, FeatureService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWorkflowService, WorkflowService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPlanService, PlanService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAttachmentService, AttachmentService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILoggerFactory, LoggerFactory>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFieldEncryptionService, FieldEncryptionService>();

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWorkflowHistoryFilterService, WorkflowHistoryFilterService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWorkflowFilterService, WorkflowFilterService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWorkflowPinFilterService, WorkflowPinFilterService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISmartPathService, SmartPathService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ITakeoffFilterService, TakeoffFilterService>();

            // Document Recent Colors
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IRecentColorsService, RecentColorsService>();

            // Built and registered eagerly, unlike the lazy singletons above, so it needs the
            // three paths set at the start of Initialize to be already in place. The one instance
            // is registered under both the MvvmCross cache interface and the app's own interface,
            // so both lookups share its state.
            var downloadCache = new LannoDorFileDownloadCache("image_cache", _imageCachePath, _printCachePath, _shareCacheFolder, TimeSpan.MaxValue);
            Mvx.IoCProvider.RegisterSingleton<IMvxFileDownloadCache>(downloadCache);
            Mvx.IoCProvider.RegisterSingleton<ILannoDorFileDownloadCache>(downloadCache);

            // Also created immediately and registered as an instance, so every
            // IMvxHttpFileDownloader lookup returns this one object.
            var downloader = new LannoDorHttpFileDownloader(2);
            Mvx.IoCProvider.RegisterSingleton<IMvxHttpFileDownloader>(downloader);

            // Registers AppStart as the custom app start, which MvvmCross uses to decide the first
            // screen shown when the app launches.
            RegisterCustomAppStart<AppStart>();
        }

        /// <summary>
        /// Main API client, based at AppSettings.BaseUrl with six handlers. Outbound requests pass
        /// them in argument order, so LoggingHandler sees each request first and OidcHandler last
        /// before the HttpClientHandler sends it. Responses come back in reverse, so OidcHandler
        /// and CookiesHandler see a response before ForcedUpdateHandler and UnauthorizedHandler do,
        /// and LoggingHandler sees it last. Reordering the arguments changes what each handler
        /// observes.
        /// </summary>
        private HttpClient ConstructApiHttpClient()
        {
            return ConstructHttpClient(
                Mvx.IoCProvider.Resolve<AppSettings>().BaseUrl,
                Mvx.IoCProvider.IoCConstruct<LoggingHandler>(),
                Mvx.IoCProvider.IoCConstruct<AcceptLanguageMessageHandler>(),
                Mvx.IoCProvider.IoCConstruct<UnauthorizedHandler>(),
                Mvx.IoCProvider.IoCConstruct<ForcedUpdateHandler>(),
                Mvx.IoCProvider.IoCConstruct<CookiesHandler>(),
                Mvx.IoCProvider.IoCConstruct<OidcHandler>());
        }

        /// <summary>
        /// The stats client has only LoggingHandler then StatsHandler, so requests to StatsUrl get
        /// none of the language, cookie, OIDC, unauthorized or forced-update handling the API
        /// client applies.
        /// </summary>
        private HttpClient ConstructStatsHttpClient()
        {
            return ConstructHttpClient(
                Mvx.IoCProvider.Resolve<AppSettings>().StatsUrl,
                Mvx.IoCProvider.IoCConstruct<LoggingHandler>(),
                Mvx.IoCProvider.IoCConstruct<StatsHandler>());
        }

        /// <summary>
        /// The agent client for StackAgentUrl has logging, Accept-Language and cookie handlers,
        /// with AgentCookieForwardingHandler innermost, so it acts on each request last, just
        /// before the network handler, and on each response first.
        /// </summary>
        private HttpClient ConstructAgentHttpClient()
        {
            return ConstructHttpClient(
                Mvx.IoCProvider.Resolve<AppSettings>().StackAgentUrl,
                Mvx.IoCProvider.IoCConstruct<LoggingHandler>(),
                Mvx.IoCProvider.IoCConstruct<AcceptLanguageMessageHandler>(),
                Mvx.IoCProvider.IoCConstruct<CookiesHandler>(),
                Mvx.IoCProvider.IoCConstruct<AgentCookieForwardingHandler>());
        }

        /// <summary>
        /// Shared assembly for all three clients. The callers use IoCConstruct, which makes fresh
        /// handler instances each call; this matters because HttpClientFactory.Create rejects a
        /// delegating handler whose InnerHandler is already set, so one handler instance cannot sit
        /// in two pipelines. With no delegating handlers passed, the client talks straight to the
        /// inner handler.
        /// </summary>
        private HttpClient ConstructHttpClient(Uri baseAddress, params DelegatingHandler[] delegatingHandlers)
        {
            // The inner HttpClientHandler comes from the container and is not registered in
            // Initialize, so it must already be registered when the first client is built; the
            // device info is used only for the User-Agent below.
            var httpClientHandler = Mvx.IoCProvider.Resolve<HttpClientHandler>();
            var deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
            // Create wraps the inner handler so the first array element is outermost and the last
            // sits next to the network handler, which is the order the three callers rely on.
            var client = HttpClientFactory.Create(httpClientHandler, delegatingHandlers);
            client.BaseAddress = baseAddress;
            // Every request from this client asks for JSON unless a caller overrides the Accept
            // header on that request.
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // The User-Agent comes out as "lannodor-application/<AppVersion> (<OSVersion>)
            // <Platform>", for example "lannodor-application/3.2.1 (17.4) iOS". ParseAdd throws if
            // any device value holds characters that are not allowed in a header token.
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"lannodor-application/{deviceInfo.AppVersion} ({deviceInfo.OSVersion}) {deviceInfo.Platform}");
            // no-cache on every request means a stored response may not be used without
            // revalidating it with the server.
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue() { NoCache = true };
            return client;
        }

        /// <summary>
        /// Replaces MvvmCross's default locator, which finds and constructs view models when
        /// navigation asks for them, with MvxLannoDorViewModelLocator.
        /// </summary>
        protected override IMvxViewModelLocator CreateDefaultViewModelLocator()
        {
            return new MvxLannoDorViewModelLocator();
        }
    }
}
