// Stands for the platform's ISessionManager: whether the app window has focus, switchable.
using System.Reactive.Subjects;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class SessionManager : ISessionManager
{
    private readonly BehaviorSubject<bool> _hasFocus = new(true);

    public bool HasFocus
    {
        get => _hasFocus.Value;
        set => _hasFocus.OnNext(value);
    }

    public IObservable<bool> GetAndObserveHasFocus() => _hasFocus;
}
