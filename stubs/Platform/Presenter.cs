// Stands for the platform's view presenter (the views are not in this repository): records each
// view model shown and closed and keeps the stack of what is on screen, so a caller can read the
// current screen; once a view model is shown it is told it is ready (ReadyAsync), as its view
// does. It carries out the core's presentation hints as the platform presenters do
// (show and clear the stack, modals, popovers, pop, close modals and popover contexts; sharing is
// recorded), and answers INavigationStackService from its stack.
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Navigation;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Core.Extensions;

namespace LannoDor.Platform;

public class Presenter : IMvxViewPresenter, INavigationStackService
{
    private readonly object _lock = new();
    private readonly List<IMvxViewModel> _stack = new();
    private readonly List<(Type Type, TaskCompletionSource<IMvxViewModel> Shown, MvxViewModel? Caller, bool Popover)> _pending = new();
    private readonly HashSet<IMvxViewModel> _modalRoots = new();
    private readonly Dictionary<IMvxViewModel, string> _popoverContexts = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Every view model shown, in order.</summary>
    public List<IMvxViewModel> Shown { get; } = new();

    /// <summary>Every view model closed, in order.</summary>
    public List<IMvxViewModel> Closed { get; } = new();

    /// <summary>Every presentation hint, in order.</summary>
    public List<MvxPresentationHint> Hints { get; } = new();

    /// <summary>The screen on top: the view model shown last and not closed.</summary>
    public IMvxViewModel? Current { get { lock (_lock) return _stack.LastOrDefault(); } }

    public IReadOnlyList<IMvxViewModel> Stack { get { lock (_lock) return _stack.ToList(); } }

    private static IMvxMainThreadAsyncDispatcher MainThread => Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();

    private static IMvxNavigationService Navigation => Mvx.IoCProvider.Resolve<IMvxNavigationService>();

    /// <summary>Waits until the current screen is of type T (or the timeout passes) and returns it.</summary>
    public async Task<T?> WaitFor<T>(TimeSpan timeout) where T : class, IMvxViewModel
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task changed;
            lock (_lock)
            {
                if (_stack.LastOrDefault() is T current) return current;
                changed = _changed.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || await Task.WhenAny(changed, Task.Delay(left)) != changed) return Current as T;
        }
    }

    private void Changed()
    {
        var changed = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.SetResult();
    }

    public Task<bool> Show(MvxViewModelRequest request)
    {
        if (request is not MvxViewModelInstanceRequest { ViewModelInstance: { } viewModel })
        {
            return Task.FromResult(false);
        }
        TaskCompletionSource<IMvxViewModel>? shown = null;
        MvxViewModel? caller = null;
        var popover = false;
        IMvxViewModel? covered;
        lock (_lock)
        {
            covered = _stack.LastOrDefault();
            Shown.Add(viewModel);
            _stack.Remove(viewModel);
            _stack.Add(viewModel);
            var index = _pending.FindIndex(p => p.Type.IsInstanceOfType(viewModel));
            if (index >= 0)
            {
                (_, shown, caller, popover) = _pending[index];
                _pending.RemoveAt(index);
            }
            Changed();
        }
        shown?.TrySetResult(viewModel);
        // A popover learns the view model that opened it before its view is ready.
        viewModel.TrySetCallingViewModel(caller);
        // A popover opens over the view under it, which stays on screen.
        if (!popover && covered != viewModel && covered is BaseViewModel hidden) OnMainThread(hidden.ViewWillDisappear);
        if (viewModel is BaseViewModel view) Ready(view).FireAndForget();
        return Task.FromResult(true);
    }

    /// <summary>A view tells its view model it is ready once the view model has initialized.</summary>
    private static async Task Ready(BaseViewModel viewModel)
    {
        if (viewModel.InitializeTask is { } initialize) await initialize;
        await OnMainThread(() => viewModel.ViewWillAppear(true));
        await viewModel.ReadyAsync();
    }

    /// <summary>Views appear and go on the main thread, as the platform's do.</summary>
    private static Task OnMainThread(Action action) => Mvx.IoCProvider.Resolve<MvvmCross.Base.IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(action);

    public Task<bool> Close(IMvxViewModel viewModel)
    {
        bool removed, wasTop;
        IMvxViewModel? uncovered;
        bool popover;
        lock (_lock)
        {
            Closed.Add(viewModel);
            wasTop = _stack.LastOrDefault() == viewModel;
            removed = _stack.Remove(viewModel);
            uncovered = _stack.LastOrDefault();
            _modalRoots.Remove(viewModel);
            popover = _popoverContexts.Remove(viewModel);
            Changed();
        }
        // A view going away from the top leaves the view under it on screen again.
        if (wasTop && viewModel is BaseViewModel gone) OnMainThread(gone.ViewWillDisappear);
        if (wasTop && !popover && uncovered is BaseViewModel back) OnMainThread(() => back.ViewWillAppear(false));
        return Task.FromResult(removed);
    }

    public async Task<bool> ChangePresentation(MvxPresentationHint hint)
    {
        lock (_lock) Hints.Add(hint);
        switch (hint)
        {
            case ShowViewModelAndClearTopHint clearTop:
            {
                var shown = await ShowRequest(clearTop.MvxViewModelRequest);
                if (shown is null) return false;
                // Everything under the new screen goes, down to the screen it clears up to (kept).
                var stack = Stack.Where(v => v != shown).ToList();
                var keep = clearTop.ViewModelToClearUpTo is null ? -1 : stack.FindLastIndex(v => clearTop.ViewModelToClearUpTo.IsInstanceOfType(v));
                await CloseAll(stack.Skip(keep + 1));
                return true;
            }
            case ShowModalViewModelHint modal:
            {
                var shown = await ShowRequest(modal.MvxViewModelRequest);
                if (shown is null) return false;
                if (modal.IsEntryPoint)
                {
                    lock (_lock) _modalRoots.Add(shown);
                }
                return true;
            }
            case ShowPopoverViewModelHint popover:
                return await ShowInContext(popover.MvxViewModelRequest, popover.Context, popover.CallingViewModel);
            case ShowInPopoverContextHint inContext:
                return await ShowInContext(inContext.MvxViewModelRequest, inContext.Context);
            case PopViewHint pop:
            {
                var stack = Stack;
                var count = pop.ClearAllExceptFirst
                    ? stack.Count - 1
                    : int.Parse(pop.MvxViewModelRequest.ParameterValues[PopViewHint.NumberOfViewsToPop], System.Globalization.CultureInfo.InvariantCulture);
                await CloseAll(stack.Skip(Math.Max(0, stack.Count - count)));
                return true;
            }
            case CloseAllModalPresentationHint:
                return await CloseFromModal(includeRoot: true, topmost: false);
            case CloseModalChildrenPresentationHint:
                return await CloseFromModal(includeRoot: false, topmost: true);
            case MvxCloseContextPresentationHint closeContext:
            {
                List<IMvxViewModel> inContext;
                lock (_lock) inContext = _popoverContexts.Where(p => p.Value == closeContext.ContextToClose).Select(p => p.Key).ToList();
                await CloseAll(inContext);
                return true;
            }
            case MvxCloseAllContextPresentationHint:
            {
                List<IMvxViewModel> popovers;
                lock (_lock) popovers = _popoverContexts.Keys.ToList();
                await CloseAll(popovers);
                return true;
            }
            case ShowShareFilePopoverViewModelHint shareFile:
                shareFile.CompletionHandler?.Invoke();
                return true;
            case ShowShareMessagePopoverViewModelHint shareMessage:
                shareMessage.CompletionHandler?.Invoke();
                return true;
            default:
                // Sharing an image or a link, a secondary window: recorded in Hints, nothing else to show here.
                return true;
        }
    }

    /// <summary>Has navigation build the view model of the request (through the IoC, with its lifecycle) and show it here.</summary>
    private async Task<IMvxViewModel?> ShowRequest(MvxViewModelRequest request, MvxViewModel? caller = null, bool popover = false)
    {
        var shown = new TaskCompletionSource<IMvxViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock) _pending.Add((request.ViewModelType, shown, caller, popover));
        await Navigation.Navigate(request);
        lock (_lock) _pending.RemoveAll(p => p.Shown == shown);
        return shown.Task.IsCompletedSuccessfully ? shown.Task.Result : null;
    }

    private async Task<bool> ShowInContext(MvxViewModelRequest request, string context, MvxViewModel? caller = null)
    {
        var shown = await ShowRequest(request, caller, true);
        if (shown is null) return false;
        lock (_lock) _popoverContexts[shown] = context ?? "";
        return true;
    }

    private async Task<bool> CloseFromModal(bool includeRoot, bool topmost)
    {
        List<IMvxViewModel> stack;
        lock (_lock)
        {
            stack = _stack.ToList();
            var roots = stack.Select((v, i) => (v, i)).Where(p => _modalRoots.Contains(p.v)).Select(p => p.i).ToList();
            if (roots.Count == 0) return false;
            var from = (topmost ? roots.Last() : roots.First()) + (includeRoot ? 0 : 1);
            stack = stack.Skip(from).ToList();
        }
        await CloseAll(stack);
        return true;
    }

    /// <summary>Closes the view models as the platform does when their views go: top first, through navigation so their lifecycle runs.</summary>
    private static async Task CloseAll(IEnumerable<IMvxViewModel> viewModels)
    {
        foreach (var viewModel in viewModels.Reverse().ToList())
        {
            await Navigation.Close(viewModel);
        }
    }

    public IEnumerable<BaseViewModel> GetNavigationStackViewModels()
    {
        lock (_lock) return _stack.OfType<BaseViewModel>().ToList();
    }

    public IMvxView GetTopMostView() => Current is { } top ? new View(top) : null;

    public IMvxView GetMasterControllerTopView() => Stack.FirstOrDefault() is { } root ? new View(root) : null;

    /// <summary>The view that stands for a shown view model.</summary>
    private sealed class View(IMvxViewModel viewModel) : IMvxView
    {
        public IMvxViewModel ViewModel { get; set; } = viewModel;

        public object DataContext
        {
            get => ViewModel;
            set => ViewModel = (IMvxViewModel)value;
        }
    }
}
