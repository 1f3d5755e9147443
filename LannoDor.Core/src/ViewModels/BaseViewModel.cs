/*
 * Shared base for MvvmCross view models: it resolves common services from the IoC container, turns
 * navigation requests into presentation hints, and reacts to account-unauthorized and
 * upgrade-required flags by showing alerts. Observe builds published observables but defers their
 * Connect into factories. ViewWillAppear runs those factories into _factorySubsciptions, and
 * ViewWillDisappear clears them, so those subscriptions, the constructor's flag watches included,
 * are live only between appear and disappear. SubscribeWithPersistence subscribes at once and
 * lasts until Dispose. Connectivity messages follow the same appear/disappear cycle through
 * _token. The progress helpers return the loading overlay as an IDisposable that hides it when
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Diacritics.Extensions;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.ViewModels;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Navigation;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using AsyncLock = LannoDor.Core.Threading.AsyncLock;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Logging;
using Models.Navigation;

namespace LannoDor.Core.ViewModels;

public class BaseViewModel : MvxViewModel, IDisposable, IMvxViewModel<LegacyNavigationModel>
{
    /// <summary>
    /// Static, so it serializes unauthorized handling across every live instance; each later
    /// instance waits its turn and then checks the account itself.
    /// </summary>
    private static readonly AsyncLock _unauthorizedLock = new AsyncLock();
    private static readonly AsyncLock _upgradeRequiredLock = new AsyncLock();
    /// <summary>
    /// Static across all instances: assigning Disposable disposes the previous value, so at most
    /// one navigation overlay is held, and assigning null hides the current one.
    /// </summary>
    private static readonly SerialDisposable LoadingDisposable = new SerialDisposable();
    /// <summary>
    /// Each entry connects one published observable made by Observe; the list is kept and every
    /// entry runs again on each ViewWillAppear.
    /// </summary>
    private readonly IList<Func<IDisposable>> _disposableFactories = new List<Func<IDisposable>>();
    /// <summary>
    /// Clear, unlike Dispose, disposes the held connections but leaves the composite usable, which
    /// lets the appear/disappear cycle repeat.
    /// </summary>
    private readonly CompositeDisposable _factorySubsciptions = new CompositeDisposable();
    protected readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
    protected readonly ICommandFactory CommandFactory = Mvx.IoCProvider.Resolve<ICommandFactory>();
    protected readonly IDeviceInfo DeviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
    protected readonly INavigationStackService NavigationStackService = Mvx.IoCProvider.Resolve<INavigationStackService>();
    protected readonly IMvxNavigationService NavigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
    /// <summary>
    /// The as-cast yields null when the registered provider is of another type; CurrentLanguage
    /// reads through this field.
    /// </summary>
    protected readonly MvxResxTextProvider TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
    protected readonly IAccountService AccountService = Mvx.IoCProvider.Resolve<IAccountService>();
    protected readonly IAuthorizationServerService _authorizationServerService = Mvx.IoCProvider.Resolve<IAuthorizationServerService>();
    /// <summary>
    /// Lazy, so the dispatcher is resolved only when Observe, SubscribeWithPersistence or a
    /// subclass first needs it.
    /// </summary>
    private readonly Lazy<IMvxMainThreadAsyncDispatcher> _dispatcher = new Lazy<IMvxMainThreadAsyncDispatcher>(() => Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>());
    private readonly IUpdateService _updateService = Mvx.IoCProvider.Resolve<IUpdateService>();
    private ICommand _closeCommand;
    private bool _isConnected;
    private ICommand _privacyPolicyCommand;
    private ICommand _showLanguageMenu;
    private ICommand _showMenu;
    private ICommand _termsAndConditionsCommand;
    /// <summary>
    /// Kept in a field so the handler inside ShowViewModelWithResult can unsubscribe itself once
    /// the first result arrives.
    /// </summary>
    private MvxSubscriptionToken _navigationResultToken;

    // Losing a subscription token will cause the subscription to leak and keep firing
    private MvxSubscriptionToken _token;

    public BaseViewModel()
    {
        // Named after the runtime type, so subclasses log under their own name.
        this.Logger = Mvx.IoCProvider.Resolve<ILoggerFactory>().GetLogger(GetType().ToString());
        this.Logger?.Debug("[Memory] - " + GetType().Name + " Created");

        // DistinctUntilChanged drops repeated values before IsValueTrue, so a flag reported with
        // the same value several times in a row is handled at most once per change; because
        // Observe defers Connect, this watch runs only while the view is shown.
        Observe(this.AccountService.GetAndObserveUnauthorized().DistinctUntilChanged().IsValueTrue(),
            _ => HandleUnauthorized().FireAndForget());

        Observe(this._updateService.GetAndObserveUpgradeRequired().DistinctUntilChanged().IsValueTrue(),
            _ => HandleUpgradeRequired().FireAndForget());

        // Virtual call from the base constructor: overrides run after subclass field initializers
        // but before subclass constructor bodies.
        this.InitCommands();
    }

    public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();

    protected IConnectivityService ConnectivityService { get; } = Mvx.IoCProvider.Resolve<IConnectivityService>();

    public ICommand TrackEventCommand { get; private set; }

    protected readonly CompositeDisposable Subscriptions = new CompositeDisposable();

    protected IMvxMainThreadAsyncDispatcher Dispatcher => _dispatcher.Value;

    protected ILogger Logger { get; }

    protected IAsyncAlert AsyncAlert { get; } =
        Mvx.IoCProvider.Resolve<IAsyncAlert>();
    #region Lifecycle

    /// <summary>
    /// Only logs; Dispose suppresses finalization, so this line appears only for instances that
    /// were never disposed.
    /// </summary>
    ~BaseViewModel()
    {
        this.Logger?.Debug("[Memory] - " + GetType().Name + " Finalized");
    }

    public override void Start()
    {
        base.Start();
        // Seeds the flag from the service's current value before any ConnectivityChangedMessage
        // arrives.
        this.IsConnected = ConnectivityService.IsConnected;
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // Still awaits the obsolete StartAsync, so subclasses that override either hook are run.
        await StartAsync();
    }

    protected virtual void InitCommands()
    {
        TrackEventCommand = CommandFactory.CreateAsyncCommand<string>(TrackEvent);
    }

    public virtual string Context { get; set; }

    protected virtual async Task HandleUnauthorized()
    {
        using (await _unauthorizedLock.LockAsync())
        {
            // If no account exists, this VM can be alive without processing "Unauthorised"
            if (AccountService.Account != null)
            {
                await AsyncAlert.ShowSystem(Localize("unauthorized_title"),
                    Localize("unauthorized_message"), Localize("ok"));
                await _authorizationServerService.SignOut();
                
            }
            else
            {
                // No need to show the momentary alert
                return;
            }
        }

        // Runs after the lock is released and only when an account existed; resetting to false
        // lets DistinctUntilChanged pass a later true as a new change.
        AccountService.SetUnauthorizedReceived(false);

        // Clears the navigation stack so none of the signed-out screens remain reachable with
        // Back.
        ShowViewModelAndClearTop<EmailSelectionViewModel>();
    }

    /// <summary>
    /// Chooses between an in-app update and closing the app depending on SupportUpdate; the static
    /// lock keeps concurrent instances from stacking these alerts.
    /// </summary>
    private async Task HandleUpgradeRequired()
    {
        using (await _upgradeRequiredLock.LockAsync())
        {
            if (_updateService.SupportUpdate)
            {
                await AsyncAlert.Show(Localize("update_required_title"),
                    Localize("update_required_description"),
                    Localize("autoupdate_update"),
                    () => { _updateService.Update(); }, false);
            }
            else
            {
                await AsyncAlert.Show(Localize("update_required_title"),
                    Localize("update_required_description_close"), Localize("close"),
                    () => { this.DeviceInfo.CloseApplication(); }, false);
            }
        }
    }

    protected Task ShowGenericErrorMessage()
    {
        return AsyncAlert.ShowSystem(string.Empty,
            Localize("generic_error_message"),
            Localize("ok"));
    }

    protected Task ShowConnectionRequiredMessage(string message)
    {
        return AsyncAlert.ShowSystem(
            Localize("connectivity_error_title"),
            message,
            Localize("ok"));
    }

    public virtual void ConnectivityChanged(object sender, bool isConnected)
    {
        this.IsConnected = isConnected;
    }

    /// <summary>
    /// Default implementation returns an already completed task, so awaiting it in Initialize costs
    /// nothing.
    /// </summary>
    [Obsolete($"Use Initialize instead")]
    public virtual Task StartAsync()
    {
        return Task.FromResult(Unit.Default);
    }

    #endregion

    #region UI

    public bool IsMenuShown { get; set; }

    /// <summary>
    /// Created once and cached. IsMenuShown is only set here, never reset, so whatever closes the
    /// menu must set it back to false or later taps are ignored.
    /// </summary>
    public ICommand ShowMenu =>
        _showMenu ?? (_showMenu = new MvxCommand<object>(originatingView =>
        {
            // hack to avoid multiple taps
            if (this.IsMenuShown)
            {
                return;
            }

            this.IsMenuShown = true;

            this.ShowPopoverViewModel<MenuViewModel>(originatingView);
        }));

    public bool IsLanguageMenuShown { get; set; }

    /// <summary>
    /// Same single-tap guard as ShowMenu, using its own flag, IsLanguageMenuShown.
    /// </summary>
    public ICommand ShowLanguageMenu =>
        _showLanguageMenu ?? (_showLanguageMenu = new MvxCommand<object>(originatingView =>
        {
            // hack to avoid multiple taps
            if (this.IsLanguageMenuShown)
            {
                return;
            }

            this.IsLanguageMenuShown = true;

            this.ShowPopoverViewModel<Preferences.LanguageMenuViewModel>(originatingView);
        }));

    /// <summary>
    /// Resolves the analytics service on each call rather than caching it in a field.
    /// </summary>
    protected Task TrackEvent(string @event)
    {
        var analyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
        return analyticsService.TrackEvent(@event);
    }

    public virtual Task ReadyAsync()
    {
        return Task.FromResult(Unit.Default);
    }

    #endregion

    #region IMvxViewModel

    public string Localize(string key)
    {
        return TextSource.GetText(key);
    }

    public string LocalizePlural(string key, int count)
    {
        return TextSource.GetPluralText(key, count);
    }

    /// <summary>
    /// The localized text is the format string; for example "{0} of {1}" with ("3", "5") yields "3
    /// of 5", and string.Format throws FormatException when the text refers to an index beyond the
    /// given parameters.
    /// </summary>
    public string LocalizeFormat(string key, params object[] parameters)
    {
        var localizedKey = TextSource.GetText(key);
        return string.Format(localizedKey, parameters);
    }

    /// <summary>
    /// Parameters travel as a string dictionary built from the object's properties; this overload
    /// ignores the Task that ChangePresentation returns, while the Async variant hands it back.
    /// </summary>
    public void ShowViewModelAndClearTop<TViewModel>(Type viewModelToClearUpTo = null,
        object parameterValuesObject = null) where TViewModel : BaseViewModel
    {
        NavigationService.ChangePresentation(
            new ShowViewModelAndClearTopHint<TViewModel>(viewModelToClearUpTo, parameterValuesObject.ToSimplePropertyDictionary()));
    }

    public Task<bool> ShowViewModelAndClearTopAsync<TViewModel>(Type viewModelToClearUpTo = null,
        object parameterValuesObject = null) where TViewModel : BaseViewModel
    {
        return NavigationService.ChangePresentation(
            new ShowViewModelAndClearTopHint<TViewModel>(viewModelToClearUpTo, parameterValuesObject.ToSimplePropertyDictionary()));
    }

    public void ShowModalViewModel<TViewModel>(bool isEntryPoint = true, Type viewModelToClearUpTo = null,
        object parameterValuesObject = null) where TViewModel : BaseViewModel
    {
        IDictionary<string, string> parameterValuesDictionary = parameterValuesObject.ToSimplePropertyDictionary();
        // Added with Add rather than the indexer, so parameterValuesObject should not carry its
        // own isEntryPoint property.
        parameterValuesDictionary.Add("isEntryPoint", isEntryPoint.ToString());

        NavigationService.ChangePresentation(
            new ShowModalViewModelHint<TViewModel>(isEntryPoint, viewModelToClearUpTo, parameterValuesDictionary));
    }

    /// <summary>
    ///     Shows the popover view model.
    ///     </summary>
    public void ShowPopoverViewModel<TViewModel>(object originatingView = null,
        object parameterValuesObject = null,
        string context = null, bool allowMultipleOnPhone = false)
        where TViewModel : BaseViewModel
    {
        NavigationService.ChangePresentation(
            new ShowPopoverViewModelHint<TViewModel>(context, originatingView, this,
                parameterValuesObject.ToSimplePropertyDictionary(), allowMultipleOnPhone: allowMultipleOnPhone));
    }

    public void ShowPopoverViewModelWithContext<TViewModel>(object originatingView = null,
        object parameterValuesObject = null,
        string context = null, bool allowMultipleOnPhone = false,
        MvxViewModel vmContext = null)
        where TViewModel : BaseViewModel
    {
        NavigationService.ChangePresentation(
            new ShowPopoverViewModelHint<TViewModel>(context, originatingView, this,
                parameterValuesObject.ToSimplePropertyDictionary(), allowMultipleOnPhone: allowMultipleOnPhone,
                vmContext: vmContext));
    }

    public void ShowShareImagePopoverViewModel(object originatingView, string imagePath)
    {
        NavigationService.ChangePresentation(
            new ShowShareImagePopoverViewModelHint(originatingView, imagePath));
    }

    public void ShowShareLinkPopoverViewModel(object originatingView, string link)
    {
        NavigationService.ChangePresentation(new ShowShareLinkPopoverViewModelHint(originatingView, link));
    }

    public void ShowShareFilePopoverViewModel(object originatingView, string filePath, string fileName, FileType fileType, Action completionHandler = null)
    {
        NavigationService.ChangePresentation(new ShowShareFilePopoverViewModelHint(originatingView, filePath, fileName, fileType, completionHandler));
    }

    /// <summary>
    /// The popover gets a fresh AwaitableWorkflowService through the hint; after the presentation
    /// completes, the result is whatever that service's Awaitable finishes with, which the
    /// TViewModel constraint lets the popover supply.
    /// </summary>
    public async Task<TResult> ShowPopoverViewModelAndGetResult<TViewModel, TResult>(object originatingView = null,
        object parameterValuesObject = null,
        string context = null)
        where TViewModel : BaseViewModel, IHasAwaitableWorkflowService<TResult>
        where TResult : class
    {
        var service = new AwaitableWorkflowService<TResult>();

        await NavigationService.ChangePresentation(
            new ShowPopoverViewModelHint<TViewModel>(context, originatingView, this,
                parameterValuesObject.ToSimplePropertyDictionary(), null, service));
        return await service.Awaitable;
    }

    /// <summary>
    ///     Shows a VM in a contextOfPopOver.
    /// </summary>
    public void ShowInPopoverViewModel<TViewModel>(string context,
        object parameterValuesObject = null) where TViewModel : BaseViewModel
    {
        NavigationService.ChangePresentation(
            new ShowInPopoverContextHint<TViewModel>(context, parameterValuesObject.ToSimplePropertyDictionary()));
    }

    #endregion

    protected void ShowViewModel<TViewModel>() where TViewModel : BaseViewModel
    {
        NavigationService.Navigate<TViewModel>();
    }

    protected void ShowViewModel<TViewModel, TParameter>(TParameter parameter)
        where TViewModel : IMvxViewModel<TParameter>
    {
        NavigationService.Navigate<TViewModel, TParameter>(parameter);
    }

    protected Task ShowViewModelAsync<TViewModel, TParameter>(TParameter parameter)
        where TViewModel : IMvxViewModel<TParameter>
    {
        return NavigationService.Navigate<TViewModel, TParameter>(parameter);
    }

    protected Task<TResult> ShowViewModelWithResult<TViewModel, TParameter, TResult>(TParameter parameter)
        where TViewModel : MvxFix.IMvxViewModel<TParameter, NavigationResult<TResult>>
    {
        // The subscription is made before navigating so a result published during navigation
        // cannot be missed.
        var tcs = new TaskCompletionSource<TResult>();

        _navigationResultToken = this._messenger.Subscribe<NavigationResultMessage<TResult>>(message =>
        {
            // Unsubscribing first means later messages of the same type do not reach this handler,
            // so SetResult runs once and does not throw for an already completed task.
            this._messenger.Unsubscribe<NavigationResultMessage<TResult>>(this._navigationResultToken);

            tcs.SetResult(message.NavigationResult);
        });

        // Navigation is not awaited; the returned task completes only when a matching
        // NavigationResultMessage is published.
        NavigationService.Navigate<TViewModel, TParameter>(parameter).FireAndForget();

        return tcs.Task;
    }

    /// <summary>
    /// Pops back to the first stack entry whose exact type is TViewModel (subclasses do not match).
    /// Otherwise it shows TViewModel with the stack cleared.
    /// </summary>
    public void PopToViewModelOrShowOnTop<TViewModel>(object parameterValuesObject = null) where TViewModel : BaseViewModel
    {
        var stack = NavigationStackService.GetNavigationStackViewModels();

        var vmFound = false;

        // Trace with stack [A, B, T, C, D] in the order returned: A and B are skipped; at T, found
        // is still false, so T is skipped as vmFound becomes true; C returns false and ends the
        // skipping, so vmsAfter is [C, D] and two views are popped.
        var vmsAfter = stack
            .SkipWhile(vm =>
            {
                var found = vmFound;

                vmFound |= vm.GetType() == typeof(TViewModel);

                return !found;
            })
            .ToArray();

        // Empty when TViewModel is absent, because everything is skipped, and also when it is the
        // last entry; both cases fall through to ShowViewModelAndClearTop.
        if (vmsAfter.None())
        {
            this.ShowViewModelAndClearTop<TViewModel>(parameterValuesObject: parameterValuesObject);
        }
        else
        {
            NavigationService.ChangePresentation(
                new PopViewHint(vmsAfter.Length));
        }
    }

    #region Commands

    public virtual ICommand TitleCommand { get; }

    public virtual ICommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(() => Close()));

    /// <summary>
    /// A non-null context closes that popover context through a hint; otherwise this view model
    /// itself is closed.
    /// </summary>
    public virtual void Close(string context = null)
    {
        if (context != null)
        {
            NavigationService.ChangePresentation(new MvxCloseContextPresentationHint(context));
        }
        else
        {
            NavigationService.Close(this);
        }
    }

    public void CloseAllContextualPopovers()
    {
        NavigationService.ChangePresentation(new MvxCloseAllContextPresentationHint());
    }

    protected Task<bool> CloseAllModal()
        => NavigationService.ChangePresentation(new CloseAllModalPresentationHint());

    protected Task CloseModalChildren(bool isAnimated = true)
        => NavigationService.ChangePresentation(new CloseModalChildrenPresentationHint
        {
            IsAnimated = isAnimated
        });

    #endregion

    #region Binding helper

    /// <summary>
    /// Extracts the property name from the lambda, for example () =&gt; IsConnected gives
    /// "IsConnected".
    /// </summary>
    public IObservable<Unit> ObservePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> propertyNameProvider)
    {
        var propertyName = this.GetPropertyNameFromExpression(propertyNameProvider);
        return ObservePropertyChanged(propertyName);
    }

    /// <summary>
    /// FromEventPattern attaches the handler on subscribe and detaches it on dispose; values are
    /// reduced to Unit because only the notification matters.
    /// </summary>
    public IObservable<Unit> ObservePropertyChanged(string propertyName)
    {
        return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                h => PropertyChanged += h, h => PropertyChanged -= h, CurrentThreadScheduler.Instance)
            .Where(args => args.EventArgs.PropertyName == propertyName).Select(_ => Unit.Default);
    }

    /// <summary>
    /// onNext is marshalled onto the captured SynchronizationContext. With no context, as on a
    /// background thread, setup is dispatched to the main thread first so Current there is the UI
    /// context. Registration then happens later, asynchronously.
    /// </summary>
    protected void Observe<T>(IObservable<T> observable, Action<T> onNext)
    {
        if (SynchronizationContext.Current == null)
        {
            Dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                var connection = observable
                    .ObserveOn((SynchronizationContext.Current ??
                                throw new InvalidOperationException()))
                    .Do(onNext)
                    .LogException()
                    .Publish();

                // Subscribing to the published connection does not subscribe to the source; that
                // happens only when a factory calls Connect on ViewWillAppear, and each such
                // Connect subscribes to the source anew.
                connection.Subscribe();

                _disposableFactories.Add(() => connection.Connect());
            }).FireAndForget();
        }
        else
        {
            var connection = observable.ObserveOn((SynchronizationContext.Current ??
                                                   throw new InvalidOperationException())).Do(onNext)
                .LogException()
                .Publish();
            connection.Subscribe();

            _disposableFactories.Add(() => connection.Connect());
        }
    }

    /// <summary>
    /// SelectMany starts onNext for every value without waiting for the previous task, so handlers
    /// for close values can overlap; the produced T2 values are discarded.
    /// </summary>
    protected void Observe<T, T2>(IObservable<T> observable, Func<T, Task<T2>> onNext)
    {
        if (SynchronizationContext.Current == null)
        {
            Dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                var connection = observable
                    .ObserveOn((SynchronizationContext.Current ??
                                throw new InvalidOperationException()))
                    .SelectMany(async value => await onNext(value))
                    .LogException()
                    .Publish();
                connection.Subscribe();

                _disposableFactories.Add(() => connection.Connect());
            }).FireAndForget();
        }
        else
        {
            var connection = observable
                .ObserveOn((SynchronizationContext.Current ??
                            throw new InvalidOperationException()))
                .SelectMany(async value => await onNext(value))
                .LogException()
                .Publish();
            connection.Subscribe();

            _disposableFactories.Add(() => connection.Connect());
        }
    }

    #endregion

    #region Subscriptions

    /// <summary>
    /// Unlike Observe, this subscribes immediately and stays active while the view is hidden, until
    /// Dispose clears Subscriptions.
    /// </summary>
    protected void SubscribeWithPersistence<T>(IObservable<T> observable, Action<T> onNext)
    {
        if (SynchronizationContext.Current == null)
        {
            Dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                observable
                    .ObserveOn((SynchronizationContext.Current ??
                                throw new InvalidOperationException()))
                    .Do(onNext)
                    .LogException()
                    .Subscribe()
                    .DisposeWith(Subscriptions);
            }).FireAndForget();
        }
        else
        {
            observable.ObserveOn((SynchronizationContext.Current ??
                                  throw new InvalidOperationException())).Do(onNext)
                .LogException()
                .Subscribe()
                .DisposeWith(Subscriptions);
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Clears rather than disposes both composites; items added afterwards are still accepted and
    /// kept.
    /// </summary>
    public void Dispose()
    {
        Subscriptions.Clear();

        _factorySubsciptions.Clear();

        GC.SuppressFinalize(this);
    }

    #endregion

    #region IMvxViewModel

    public virtual void Prepare(LegacyNavigationModel parameter)
    {
    }

    #endregion

    public bool IsConnected
    {
        get => _isConnected;
        set => SetProperty(ref _isConnected, value);
    }

    /// <summary>
    /// The getter gives only the two-letter code: setting "fr-CA" reads back as "fr"; CultureInfo
    /// throws CultureNotFoundException for unknown names.
    /// </summary>
    public string CurrentLanguage
    {
        get => TextProvider.CurrentLanguage.TwoLetterISOLanguageName;
        set => TextProvider.CurrentLanguage = new System.Globalization.CultureInfo(value);
    }

    public Account CurrentAccount => AccountService.Account;

    public ICommand PrivacyPolicyCommand =>
        _privacyPolicyCommand ?? (_privacyPolicyCommand = new MvxCommand(() =>
        {
            this.DeviceInfo.OpenUrl(Localize("menu_item_privacy_url"));
        }));

    public ICommand TermsAndConditionsCommand =>
        _termsAndConditionsCommand ?? (_termsAndConditionsCommand = new MvxCommand(() =>
        {
            this.DeviceInfo.OpenUrl(Localize("menu_item_terms_url"));
        }));

    protected void ShowPhotoFullScreenViewModel(FullScreenPhotoNavModel navModel)
    {
        // Only on iOS phones, and only when the photo cannot be annotated, is the phone detail
        // screen used; every other case gets the full-screen view.
        if (DeviceInfo.IsIos() && DeviceInfo.FormFactor == FormFactor.Phone && !navModel.CanAnnotatePhoto)
        {
            this.ShowViewModel<PhotoDetailPhoneViewModel, FullScreenPhotoNavModel>(navModel);
        }
        else
        {
            this.ShowViewModel<FullScreenPhotoViewModel, FullScreenPhotoNavModel>(navModel);
        }
    }

    #region Progress

    /// <summary>
    /// Replaces any overlay held in the static slot; the five-second timer is not tied to this
    /// overlay, so when it fires it clears whatever overlay the slot holds then.
    /// </summary>
    protected void ShowProgressForNavigation()
    {
        LoadingDisposable.Disposable = Progress(textKey: "progress_loading");
        Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(t =>
                HideProgressForNavigation(),
            TaskContinuationOptions.OnlyOnRanToCompletion).FireAndForget();
    }

    /// <summary>
    /// Static, so it resolves the dispatcher directly instead of using the instance Dispatcher;
    /// setting null disposes the overlay on the main thread.
    /// </summary>
    protected static void HideProgressForNavigation()
    {
        Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>()
            .ExecuteOnMainThreadAsync(() => LoadingDisposable.Disposable = null);
    }


    /// <summary>
    /// The overlay appears only if the handle is still undisposed after delayMs. With 300 ms and
    /// work finishing at 200 ms, disposing cancels the delay and nothing is shown; if the work
    /// takes 1000 ms, the overlay shows at about 300 ms and hides on dispose.
    /// </summary>
    protected IDisposable DelayedProgress(int delayMs, bool showStatusBar = true, bool showOverlay = true,
        string textKey = "progress_loading", CancellationToken token = default)
    {
        try
        {
            var delayTokenSource = new CancellationTokenSource();
            // Linked, so either the caller's token or disposing the returned handle stops the
            // delay.
            var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, delayTokenSource.Token);
            var disposable = new CompositeDisposable {     };
            Task.Run(async () =>
            {
                await Task.Delay(delayMs, tokenSource.Token).ConfigureAwait(false);
                if (!tokenSource.Token.IsCancellationRequested)
                {
                    // If the handle was disposed just after the check, adding to the already
                    // disposed composite disposes the new overlay at once.
                    Progress(showStatusBar, showOverlay, textKey).DisposeWith(disposable);
                }
            }, tokenSource.Token);

            return Disposable.Create(() =>
            {
                delayTokenSource.Cancel();
                disposable.Dispose();
            });
        }
        catch (Exception)
        {
            return Disposable.Empty;
        }
    }

    /// <summary>
    /// An explicit text overrides textKey; any exception yields Disposable.Empty, so callers can
    /// always dispose the result.
    /// </summary>
    protected IDisposable Progress(bool showStatusBar = true, bool showOverlay = true,
        string textKey = "progress_loading", string text = null)
    {
        try
        {
            var loadingOverlay = Mvx.IoCProvider.Resolve<ILoadingOverlay>();
            return loadingOverlay.Show(showStatusBar, showOverlay, text ?? Localize(textKey));
        }
        catch (Exception)
        {
            return Disposable.Empty;
        }
    }

    #endregion

    #region LifeCycle

    public virtual void ViewWillAppear(bool isFirstTime)
    {
        // The null check keeps repeated appearances from adding a second connectivity
        // subscription; IsConnected is refreshed because changes while hidden were not received.
        if (_token == null)
        {
            IsConnected = ConnectivityService.IsConnected;

            _token = _messenger.Subscribe<ConnectivityChangedMessage>(p =>
            {
                ConnectivityChanged(p.Sender, p.IsConnected);
            });
        }

        // Every factory runs on each appearance because the list is never emptied; the connections
        // made here are disposed in ViewWillDisappear.
        foreach (var factory in _disposableFactories)
        {
            _factorySubsciptions.Add(factory());
        }
    }

    public virtual void ViewWillDisappear()
    {
        if (_token != null)
        {
            _messenger.Unsubscribe<ConnectivityChangedMessage>(_token);
            // Reset to null so the next ViewWillAppear subscribes again.
            _token = null;
        }

        _factorySubsciptions.Clear();
    }

   public virtual void ViewClosed()
    {
    }

    #endregion
}
