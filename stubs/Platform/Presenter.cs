// Stands for the platform's view presenter (the views are not in this repository): records each
// view model shown and closed and keeps the stack of what is on screen, so a caller can read the
// current screen. It also answers INavigationStackService, as the platform's does, from that stack.
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;

namespace LannoDor.Platform;

public class Presenter : IMvxViewPresenter, INavigationStackService
{
    private readonly object _lock = new();
    private readonly List<IMvxViewModel> _stack = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Every view model shown, in order.</summary>
    public List<IMvxViewModel> Shown { get; } = new();

    /// <summary>Every view model closed, in order.</summary>
    public List<IMvxViewModel> Closed { get; } = new();

    public List<MvxPresentationHint> Hints { get; } = new();

    /// <summary>The screen on top: the view model shown last and not closed.</summary>
    public IMvxViewModel? Current { get { lock (_lock) return _stack.LastOrDefault(); } }

    public IReadOnlyList<IMvxViewModel> Stack { get { lock (_lock) return _stack.ToList(); } }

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
        lock (_lock)
        {
            Shown.Add(viewModel);
            _stack.Remove(viewModel);
            _stack.Add(viewModel);
            Changed();
        }
        return Task.FromResult(true);
    }

    public Task<bool> Close(IMvxViewModel viewModel)
    {
        lock (_lock)
        {
            Closed.Add(viewModel);
            var removed = _stack.Remove(viewModel);
            Changed();
            return Task.FromResult(removed);
        }
    }

    public Task<bool> ChangePresentation(MvxPresentationHint hint)
    {
        lock (_lock) Hints.Add(hint);
        return Task.FromResult(true);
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
