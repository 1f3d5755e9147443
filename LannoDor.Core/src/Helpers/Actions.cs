/*
 * Supplies a shared do-nothing action and wraps any action as an IDisposable.
 */
using System.Reactive.Disposables;

namespace LannoDor.Core.Helpers;

public static class Actions
{
    public static readonly Action Null = static () => { };

    public static IDisposable ToDisposable(Action dispose)
    {
        return Disposable.Create(dispose);
    }
}
